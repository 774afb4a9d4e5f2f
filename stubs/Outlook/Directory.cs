// Stands in for Outlook's address book: recipients and their resolving, the Exchange directory
// (users with their calendars, distribution lists), one-off entries, accounts, MAPI properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    /// <summary>
    /// An item's recipients; adding or removing one tells the add-in ("RequiredAttendees").
    /// </summary>
    public class Recips : List<Recip>, Recipients
    {
        internal Item owner;

        Recipient Recipients.this[object index] { get { return this[(int)index - 1]; } }

        public Recipient Add(string name)
        {
            Recip r = new Recip { Name = name, Type = 1 };
            Add(r);
            owner.changed("RequiredAttendees");
            return r;
        }

        public void Remove(int index)
        {
            RemoveAt(index - 1);
            owner.changed("RequiredAttendees");
        }

        public bool ResolveAll()
        {
            return this.Count(r => !r.Resolve()) == 0;
        }
    }

    /// <summary>
    /// Type is 1 for To or a required attendee, 2 for CC or an optional one, 0 for the organizer.
    /// </summary>
    public class Recip : Recipient
    {
        Entry entry;

        public string Name { get; set; }
        public string Address { get; set; }
        public int Type { get; set; }

        AddressEntry Recipient.AddressEntry
        {
            get { return entry ?? (entry = Mailbox.box.find(Address ?? Name)); }
            set { entry = (Entry)value; }
        }

        public bool Resolve()
        {
            Entry e = Mailbox.box.find(Address ?? Name);
            if (e == null)
            {
                return false;
            }
            entry = e;
            Name = e.Name;
            Address = e.Address;
            return true;
        }

        /// <summary>
        /// One character per MinPerChar minutes for 30 days from midnight of Start: '1' busy, '0' free.
        /// </summary>
        public string FreeBusy(DateTime Start, int MinPerChar, object CompleteFormat)
        {
            Entry e = (Entry)((Recipient)this).AddressEntry ?? throw new COMException("The recipient " + Name + " is not resolved.");
            DateTime from = Start.Date;
            List<Busy> busy = e.busy(from, from.AddDays(30));
            return new string(Enumerable.Range(0, 30 * 1440 / MinPerChar).Select(i =>
            {
                DateTime s = from.AddMinutes(i * MinPerChar);
                return busy.Any(b => b.Start < s.AddMinutes(MinPerChar) && b.End > s) ? '1' : '0';
            }).ToArray());
        }
    }

    /// <summary>
    /// An address book entry: an Exchange user (with a Calendar of busy times), an Exchange
    /// distribution list (with Members, their addresses), or with Type "SMTP" a one-off address or
    /// a contact's. An Exchange entry's Address is its X.500 address, by default
    /// "/o=Exchange/cn=" and the part of its SMTP address before '@', so, as in Exchange, it
    /// holds no SMTP address.
    /// </summary>
    public class Entry : AddressEntry, ExchangeUser, ExchangeDistributionList
    {
        string address;

        public string Name { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string Type { get; set; } = "EX";
        public List<string> Members { get; set; }
        public List<Busy> Calendar { get; set; }

        public string Address
        {
            get { return address ?? (Type == "EX" ? "/o=Exchange/cn=" + PrimarySmtpAddress?.Split('@')[0] : PrimarySmtpAddress); }
            set { address = value; }
        }

        public OlAddressEntryUserType AddressEntryUserType
        {
            get
            {
                return Type != "EX" ? OlAddressEntryUserType.olSmtpAddressEntry
                    : Members != null ? OlAddressEntryUserType.olExchangeDistributionListAddressEntry
                    : OlAddressEntryUserType.olExchangeUserAddressEntry;
            }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { return new Props("http://schemas.microsoft.com/mapi/proptag/0x39FE001E", PrimarySmtpAddress); }
        }

        public ExchangeUser GetExchangeUser()
        {
            return AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry ? this : null;
        }

        public ExchangeDistributionList GetExchangeDistributionList()
        {
            return Members != null ? this : null;
        }

        public AddressEntries GetExchangeDistributionListMembers()
        {
            return new Coll(Members.Select(Mailbox.box.find).Where(e => e != null));
        }

        /// <summary>
        /// The user's busy times; the current user's come from the mailbox's Calendar folder.
        /// </summary>
        internal List<Busy> busy(DateTime from, DateTime to)
        {
            IEnumerable<Busy> times = Calendar ?? new List<Busy>();
            Mailbox b = Mailbox.box;
            if (string.Equals(PrimarySmtpAddress, b.CurrentUser.Address, StringComparison.OrdinalIgnoreCase))
            {
                lock (b)
                {
                    times = times.Concat(b.folder("Calendar").Items.OfType<Appointment>()
                        .Where(a => a.BusyStatus != OlBusyStatus.olFree).SelectMany(a => a.busy(from, to)).ToList());
                }
            }
            return times.ToList();
        }
    }

    public class Busy
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class Acct : Account
    {
        public string UserName { get; set; }
        public string SmtpAddress { get; set; }
    }

    /// <summary>
    /// The one MAPI property Outlook is asked for on an object.
    /// </summary>
    public class Props : PropertyAccessor
    {
        string tag;
        object value;

        public Props(string tag, object value)
        {
            this.tag = tag;
            this.value = value;
        }

        public object GetProperty(string name)
        {
            return name == tag ? value : throw new COMException("The property " + name + " is unknown or cannot be found.");
        }

        public string BinaryToString(object bytes)
        {
            return BitConverter.ToString((byte[])bytes).Replace("-", "");
        }
    }
}
