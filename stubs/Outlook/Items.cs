// Stands in for Outlook's items: mails, meeting requests, appointments (with their recurrence),
// contacts and tasks, with their attachments, as kept in the mailbox file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    /// <summary>
    /// What every item has. In JSON its properties carry Outlook's names; Kind is the class name.
    /// </summary>
    public abstract class Item : Conversation
    {
        internal Fold folder;

        [Newtonsoft.Json.JsonProperty(Order = -2)]
        public string Kind { get { return GetType().Name; } set { } }
        public string EntryID { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime CreationTime { get; set; } = DateTime.Now;
        public OlImportance Importance { get; set; } = OlImportance.olImportanceNormal;
        public Recips Recipients { get; set; }
        public Atts Attachments { get; set; } = new Atts();

        public event ItemEvents_10_PropertyChangeEventHandler PropertyChange;

        protected Item()
        {
            Recipients = new Recips { owner = this };
        }

        public Application Application { get { return Mailbox.box.app; } }
        public NameSpace Session { get { return Mailbox.box; } }

        /// <summary>
        /// The subject without its RE:/FW: prefixes; the conversation's id and index are its hash.
        /// </summary>
        public string ConversationTopic { get { return Regex.Replace(Subject ?? "", @"^((re|fw|fwd):\s*)+", "", RegexOptions.IgnoreCase); } }
        /// <summary>
        /// Here the conversation id is an MD5 hash of the topic, so every item with the same topic
        /// shares it, and the index on the next line is that same hash. In Outlook the store
        /// assigns the id, and each message has its own index, which grows longer with each reply.
        /// </summary>
        public string ConversationID { get { return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(ConversationTopic))).Replace("-", ""); } }
        public string ConversationIndex { get { return ConversationID; } }

        public Conversation GetConversation()
        {
            // The item itself serves as its conversation, whereas Outlook returns a separate
            // Conversation object, or null where the store does not support conversations.
            return this;
        }

        public void Display(object modal)
        {
            new Insp(this).Display(modal);
        }

        public void SaveAs(string path)
        {
            // Writes the item's settable properties as JSON, whatever the path's extension, where
            // Outlook writes a .msg file unless given another type; Mailbox.OpenSharedItem reads
            // these files back.
            File.WriteAllText(path, Mailbox.toJson(this));
        }

        /// <summary>
        /// A new item goes to its default folder.
        /// </summary>
        public void Save()
        {
            // Nothing is written to disk here: changes reach the mailbox file only when
            // Mailbox.save writes the whole mailbox.
            lock (Mailbox.box)
            {
                stamp();
                if (folder == null)
                {
                    folder = Mailbox.box.folder(home);
                    folder.Items.Add(this);
                }
            }
        }

        /// <summary>
        /// Moves the item to Deleted Items, or, from there, deletes it for good.
        /// </summary>
        public void Delete()
        {
            lock (Mailbox.box)
            {
                if (folder == null)
                {
                    return;
                }
                folder.Items.Remove(this);
                Fold deleted = Mailbox.box.folder("Deleted Items");
                folder = folder == deleted ? null : deleted;
                if (folder != null)
                {
                    folder.Items.Add(this);
                }
            }
        }

        internal virtual string home { get { return "Drafts"; } }

        internal virtual void stamp()
        {
            if (EntryID == null)
            {
                EntryID = newId();
            }
        }

        internal static string newId()
        {
            return Guid.NewGuid().ToString("N").ToUpper();
        }

        internal virtual DateTime? date()
        {
            return CreationTime;
        }

        internal virtual DateTime? dtend()
        {
            return null;
        }

        internal virtual string show()
        {
            return Kind + " \"" + Subject + "\"\n" + Body;
        }

        internal string names(int type)
        {
            return string.Join("; ", Recipients.Where(r => r.Type == type).Select(r => r.Name));
        }

        internal void changed(string name)
        {
            Mailbox.raise(PropertyChange, name);
        }
    }

    /// <summary>
    /// A received or sent message. An Exchange sender ("EX") has its X.500 address in
    /// SenderEmailAddress; its entry id, which LorraNo reads, is that address in hex.
    /// </summary>
    public abstract class Message : Item
    {
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderEmailType { get; set; } = "SMTP";
        public string SentOnBehalfOfName { get; set; }
        public DateTime? SentOn { get; set; }
        public DateTime ReceivedTime { get; set; }

        public string CC { get { return names(2); } }

        public PropertyAccessor PropertyAccessor
        {
            get { return new Props("http://schemas.microsoft.com/mapi/proptag/0x0C190102", Encoding.UTF8.GetBytes(SenderEmailAddress ?? "")); }
        }

        internal override DateTime? date()
        {
            return ReceivedTime;
        }

        internal override string show()
        {
            return "From: " + SenderName + "\nTo: " + names(1) + "\nCc: " + names(2) + "\n" + base.show();
        }
    }

    public class Mail : Message, MailItem
    {
        Recipients MailItem.Recipients { get { return Recipients; } }
        Attachments MailItem.Attachments { get { return Attachments; } }

        /// <summary>
        /// Sends the mail from the current user; it ends up in Sent Items.
        /// </summary>
        public void Send()
        {
            // No message is delivered and no recipient check is made, unlike Outlook, which
            // refuses to send with no recipients; the mail is only moved to Sent Items and
            // printed.
            lock (Mailbox.box)
            {
                SenderName = Mailbox.box.CurrentUser.Name;
                SenderEmailAddress = Mailbox.box.CurrentUser.Address;
                SenderEmailType = "SMTP";
                ReceivedTime = DateTime.Now;
                SentOn = ReceivedTime;
                stamp();
                if (folder != null)
                {
                    folder.Items.Remove(this);
                }
                folder = Mailbox.box.folder("Sent Items");
                folder.Items.Add(this);
            }
            Console.WriteLine("Outlook sent " + show());
        }
    }

    public class Meeting : Message, MeetingItem
    {
        Recipients MeetingItem.Recipients { get { return Recipients; } }
        Attachments MeetingItem.Attachments { get { return Attachments; } }
    }

    /// <summary>
    /// Recipients of type 1 are the required attendees, 2 the optional ones.
    /// </summary>
    public class Appointment : Item, AppointmentItem
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDayEvent { get; set; }
        public string Location { get; set; }
        public string Organizer { get; set; }
        public string GlobalAppointmentID { get; set; }
        public OlSensitivity Sensitivity { get; set; }
        public OlBusyStatus BusyStatus { get; set; } = OlBusyStatus.olBusy;
        public OlMeetingStatus MeetingStatus { get; set; }
        public bool ReminderSet { get; set; } = true;   // Outlook's default reminder is on
        public int ReminderMinutesBeforeStart { get; set; }
        public bool ReminderPlaySound { get; set; }
        public Pattern Recurrence { get; set; }

        public bool IsRecurring { get { return Recurrence != null; } }
        public string RequiredAttendees { get { return names(1); } }

        Recipients AppointmentItem.Recipients { get { return Recipients; } }
        Attachments AppointmentItem.Attachments { get { return Attachments; } }

        // Changed through Outlook's interface, an appointment behaves as in Outlook: a new Start
        // keeps the duration, an all-day event runs from midnight to midnight, and the add-in is
        // told of each change.
        DateTime AppointmentItem.Start
        {
            get { return Start; }
            set
            {
                End = value + (End - Start);
                Start = value;
                changed("Start");
            }
        }

        DateTime AppointmentItem.End
        {
            get { return End; }
            set
            {
                End = value;
                changed("End");
            }
        }

        int AppointmentItem.Duration
        {
            set
            {
                End = Start.AddMinutes(value);
                changed("End");
            }
        }

        bool AppointmentItem.AllDayEvent
        {
            get { return AllDayEvent; }
            set
            {
                AllDayEvent = value;
                if (value)
                {
                    int days = Math.Max(1, (int)Math.Ceiling((End - Start).TotalDays));
                    Start = Start.Date;
                    End = Start.AddDays(days);
                }
                changed("AllDayEvent");
            }
        }

        /// <summary>
        /// A single appointment becomes a weekly one with no end, from its Start, as in Outlook.
        /// </summary>
        public RecurrencePattern GetRecurrencePattern()
        {
            if (Recurrence == null)
            {
                Recurrence = new Pattern
                {
                    RecurrenceType = OlRecurrenceType.olRecursWeekly,
                    DayOfWeekMask = (OlDaysOfWeek)(1 << (int)Start.DayOfWeek),
                    DayOfMonth = Start.Day,
                    MonthOfYear = Start.Month,
                    PatternStartDate = Start.Date,
                    StartTime = Start,
                    EndTime = End
                };
            }
            Recurrence.owner = this;
            return Recurrence;
        }

        public void ClearRecurrencePattern()
        {
            Recurrence = null;
        }

        internal override string home { get { return "Calendar"; } }

        internal override void stamp()
        {
            base.stamp();
            if (GlobalAppointmentID == null)
            {
                GlobalAppointmentID = newId();
            }
            if (Organizer == null)
            {
                // An appointment of one's own calendar is organized by the mailbox's user.
                Organizer = Mailbox.box.CurrentUser.Name;
            }
            if (Recurrence != null && Recurrence.PatternStartDate == default(DateTime))
            {
                Recurrence.PatternStartDate = Start.Date;
            }
        }

        internal override DateTime? dtend()
        {
            return IsRecurring ? ((RecurrencePattern)Recurrence).PatternEndDate + Start.TimeOfDay + (End - Start) : End;
        }

        /// <summary>
        /// The times (of each occurrence) between from and to.
        /// </summary>
        internal IEnumerable<Busy> busy(DateTime from, DateTime to)
        {
            IEnumerable<DateTime> starts = IsRecurring ? Recurrence.dates().Select(d => d + Start.TimeOfDay).TakeWhile(s => s < to) : new[] { Start };
            return starts.Select(s => new Busy { Start = s, End = s + (End - Start) }).Where(b => b.End > from && b.Start < to);
        }

        internal override string show()
        {
            return "When: " + Start + " - " + End + (AllDayEvent ? " (all day)" : "") + "\nWhere: " + Location
                + "\nRequired: " + names(1) + "\nOptional: " + names(2) + "\n" + base.show();
        }
    }

    /// <summary>
    /// A series ends after Occurrences, on PatternEndDate, or, with neither, never. Yearly series
    /// count Interval in months (12), as Outlook does.
    /// </summary>
    public class Pattern : RecurrencePattern
    {
        static readonly DateTime never = new DateTime(4500, 12, 31);

        public OlRecurrenceType RecurrenceType { get; set; }
        public int Interval { get; set; } = 1;
        public OlDaysOfWeek DayOfWeekMask { get; set; }
        public int DayOfMonth { get; set; }
        public int Instance { get; set; }
        public int MonthOfYear { get; set; }
        public DateTime PatternStartDate { get; set; }
        public DateTime? PatternEndDate { get; set; }
        public int Occurrences { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        internal Appointment owner;

        // The occurrences' times: setting them moves the appointment's, keeping its first day.
        DateTime RecurrencePattern.StartTime
        {
            get { return StartTime; }
            set { StartTime = value; owner.Start = owner.Start.Date + value.TimeOfDay; }
        }

        DateTime RecurrencePattern.EndTime
        {
            get { return EndTime; }
            set { EndTime = value; owner.End = owner.Start + (value - StartTime); }
        }

        bool RecurrencePattern.NoEndDate
        {
            get { return Occurrences == 0 && PatternEndDate == null; }
            set
            {
                if (value)
                {
                    Occurrences = 0;
                    PatternEndDate = null;
                }
            }
        }

        int RecurrencePattern.Occurrences
        {
            get { return Occurrences; }
            set
            {
                Occurrences = value;
                PatternEndDate = null;
            }
        }

        DateTime RecurrencePattern.PatternEndDate
        {
            get { return Occurrences > 0 ? dates().Last() : PatternEndDate ?? never; }
            set
            {
                PatternEndDate = value.Date;
                Occurrences = 0;
            }
        }

        /// <summary>
        /// The days the series falls on, from its first.
        /// </summary>
        internal IEnumerable<DateTime> dates()
        {
            DateTime first = PatternStartDate.Date;
            int n = 0;
            for (DateTime d = first; d <= (PatternEndDate ?? never) && (Occurrences == 0 || n < Occurrences); d = d.AddDays(1))
            {
                OlRecurrenceType t = RecurrenceType;
                bool yearly = t == OlRecurrenceType.olRecursYearly || t == OlRecurrenceType.olRecursYearNth;
                int months = (d.Year - first.Year) * 12 + (yearly ? 0 : d.Month - first.Month);
                bool weekday = ((int)DayOfWeekMask & (1 << (int)d.DayOfWeek)) != 0;
                bool nth = weekday && (Instance == 5 ? d.AddDays(7).Month != d.Month : (d.Day - 1) / 7 + 1 == Instance);
                bool falls = t == OlRecurrenceType.olRecursDaily ? (d - first).Days % Interval == 0
                    : t == OlRecurrenceType.olRecursWeekly ? weekday && (d - first.AddDays(-(int)first.DayOfWeek)).Days / 7 % Interval == 0
                    : months % Interval == 0 && (t == OlRecurrenceType.olRecursMonthly ? d.Day == DayOfMonth
                        : t == OlRecurrenceType.olRecursMonthNth ? nth
                        : d.Month == MonthOfYear && (t == OlRecurrenceType.olRecursYearly ? d.Day == DayOfMonth : nth));
                if (falls)
                {
                    n++;
                    yield return d;
                }
            }
        }
    }

    /// <summary>
    /// BusinessAddress and HomeAddress are made of their parts, one a line.
    /// </summary>
    public class Contact : Item, ContactItem
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email1Address { get; set; }
        public string Email2Address { get; set; }
        public string Email3Address { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string BusinessAddressStreet { get; set; }
        public string BusinessAddressCity { get; set; }
        public string BusinessAddressState { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string BusinessAddressCountry { get; set; }
        public string HomeAddressStreet { get; set; }
        public string HomeAddressCity { get; set; }
        public string HomeAddressState { get; set; }
        public string HomeAddressPostalCode { get; set; }
        public string HomeAddressCountry { get; set; }

        public string BusinessAddress { get { return lines(BusinessAddressStreet, BusinessAddressCity, BusinessAddressState, BusinessAddressPostalCode, BusinessAddressCountry); } }
        public string HomeAddress { get { return lines(HomeAddressStreet, HomeAddressCity, HomeAddressState, HomeAddressPostalCode, HomeAddressCountry); } }
        internal string FullName { get { return (FirstName + " " + LastName).Trim(); } }

        internal override string home { get { return "Contacts"; } }

        static string lines(params string[] parts)
        {
            return string.Join("\r\n", parts.Where(p => !string.IsNullOrEmpty(p)));
        }
    }

    public class Task : Item, TaskItem
    {
        public DateTime? DueDate { get; set; }

        internal override string home { get { return "Tasks"; } }
    }

    public class Atts : List<Att>, Attachments
    {
    }

    /// <summary>
    /// An attachment's content is kept as text.
    /// </summary>
    public class Att : Attachment
    {
        public string FileName { get; set; }
        public string Content { get; set; }

        public void SaveAsFile(string path)
        {
            // Content is written as text, so the file never holds binary data as an Outlook
            // attachment's would.
            File.WriteAllText(path, Content ?? "");
        }
    }
}
