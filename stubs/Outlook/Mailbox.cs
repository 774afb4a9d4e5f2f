// Stands in for Outlook's object model around one mailbox: the session (NameSpace) over a mailbox
// kept in a JSON file, its folders and item collections, the application, explorer and inspectors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace OutlookStandIn
{
    /// <summary>
    /// The mailbox file's root and the session over it. One mailbox is open at a time, as in
    /// Outlook, and calls from the add-in's threads are taken one at a time (lock on the mailbox).
    /// </summary>
    public class Mailbox : NameSpace, AddressList
    {
        internal static Mailbox box;
        internal App app;

        public Recip CurrentUser { get; set; }
        public List<Acct> Accounts { get; set; } = new List<Acct>();
        public bool Offline { get; set; }
        public List<Fold> Folders { get; set; } = new List<Fold>();
        public List<Entry> Directory { get; set; } = new List<Entry>();
        public List<string> Selection { get; set; } = new List<string>();

        static readonly JsonSerializerSettings json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Local,
            DateParseHandling = DateParseHandling.None,
            Converters = { new StringEnumConverter(), new ItemConverter() },
            ContractResolver = new DataOnly()
        };

        /// <summary>
        /// Opens the mailbox file; items without an EntryID (or GlobalAppointmentID) get one.
        /// </summary>
        public static Application load(string path)
        {
            box = JsonConvert.DeserializeObject<Mailbox>(File.ReadAllText(path), json);
            box.app = new App { box = box };
            foreach (Fold f in box.folders())
            {
                foreach (Item i in f.Items)
                {
                    i.folder = f;
                    i.stamp();
                }
            }
            return box.app;
        }

        public static void save(Application app, string path)
        {
            Mailbox b = ((App)app).box;
            lock (b)
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(b, json));
            }
        }

        internal static string toJson(Item item)
        {
            return JsonConvert.SerializeObject(item, json);
        }

        /// <summary>
        /// Runs add-in code as Outlook does: a failure is logged and does not reach the caller.
        /// </summary>
        internal static void guard(Action call)
        {
            try
            {
                call();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Outlook: the add-in failed: " + (e.InnerException ?? e));
            }
        }

        internal static void raise(Delegate handlers, params object[] args)
        {
            if (handlers != null)
            {
                foreach (Delegate d in handlers.GetInvocationList())
                {
                    guard(() => d.DynamicInvoke(args));
                }
            }
        }

        Application NameSpace.Application { get { return app; } }
        Accounts NameSpace.Accounts { get { return new Coll(Accounts); } }
        Recipient NameSpace.CurrentUser { get { return CurrentUser; } }
        Folders NameSpace.Folders { get { return new Coll(Folders); } }
        AddressEntries AddressList.AddressEntries { get { return new Coll(Directory); } }

        public Recipient CreateRecipient(string name)
        {
            return new Recip { Name = name };
        }

        /// <summary>
        /// An entry id is the hex form of the entry's address (see Message.PropertyAccessor).
        /// </summary>
        public AddressEntry GetAddressEntryFromID(string id)
        {
            byte[] bytes = Enumerable.Range(0, id.Length / 2).Select(i => Convert.ToByte(id.Substring(i * 2, 2), 16)).ToArray();
            return find(Encoding.UTF8.GetString(bytes));
        }

        /// <summary>
        /// The Inbox is the only default folder LorraNo asks for.
        /// </summary>
        public MAPIFolder GetDefaultFolder(OlDefaultFolders type)
        {
            return folder("Inbox");
        }

        public AddressList GetGlobalAddressList()
        {
            return this;
        }

        public object GetItemFromID(string id)
        {
            return item(id) ?? throw new COMException("The item " + id + " could not be found.");
        }

        /// <summary>
        /// Reads a file written by an item's SaveAs.
        /// </summary>
        public object OpenSharedItem(string path)
        {
            return JsonConvert.DeserializeObject<Item>(File.ReadAllText(path), json);
        }

        internal IEnumerable<Fold> folders()
        {
            return Folders.SelectMany(f => f.tree());
        }

        /// <summary>
        /// A default folder (Inbox, Drafts, Sent Items, Deleted Items, Calendar, Contacts, Tasks),
        /// found by its name.
        /// </summary>
        internal Fold folder(string name)
        {
            return folders().FirstOrDefault(f => f.Name == name) ?? throw new COMException("The mailbox has no " + name + " folder.");
        }

        internal Item item(string id)
        {
            lock (this)
            {
                return folders().SelectMany(f => f.Items).FirstOrDefault(i => i.EntryID == id);
            }
        }

        /// <summary>
        /// Resolves a name or address as Outlook does: the directory (name, SMTP or X.500 address),
        /// then the contacts (full name or one of their addresses), then any SMTP address.
        /// </summary>
        internal Entry find(string s)
        {
            lock (this)
            {
                Entry e = Directory.FirstOrDefault(d => same(d.Name, s) || same(d.PrimarySmtpAddress, s) || same(d.Address, s));
                if (e != null)
                {
                    return e;
                }
                foreach (Contact c in folders().Where(f => f.DefaultItemType == OlItemType.olContactItem).SelectMany(f => f.Items).OfType<Contact>())
                {
                    foreach (string a in new[] { c.Email1Address, c.Email2Address, c.Email3Address })
                    {
                        if (a != null && (same(a, s) || same(c.FullName, s)))
                        {
                            return new Entry { Type = "SMTP", Name = c.FullName, PrimarySmtpAddress = a };
                        }
                    }
                }
            }
            return s != null && Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+$") ? new Entry { Type = "SMTP", Name = s, PrimarySmtpAddress = s } : null;
        }

        static bool same(string a, string b)
        {
            return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Items in JSON carry their class in "Kind": Mail, Meeting, Appointment, Contact or Task.
    /// </summary>
    class ItemConverter : JsonConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(Item);
        }

        public override bool CanWrite { get { return false; } }

        public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
        {
            JObject o = JObject.Load(reader);
            return o.ToObject(Type.GetType("OutlookStandIn." + o["Kind"]), serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Writes only the data: what can be set, not what is worked out (CC, Application, ...).
    /// </summary>
    class DataOnly : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization serialization)
        {
            JsonProperty p = base.CreateProperty(member, serialization);
            p.ShouldSerialize = o => p.Writable;
            return p;
        }
    }

    public class App : Application, Inspectors
    {
        internal Mailbox box;
        internal Expl explorer = new Expl();

        public NameSpace Session { get { return box; } }
        public Inspectors Inspectors { get { return this; } }

        public Explorer ActiveExplorer()
        {
            return explorer;
        }

        public Inspector Add(object item)
        {
            return new Insp((Item)item);
        }

        /// <summary>
        /// A new appointment is the current user's, busy, for the next half hour slot, as in Outlook.
        /// </summary>
        public object CreateItem(OlItemType type)
        {
            switch (type)
            {
                case OlItemType.olMailItem:
                    return new Mail();
                case OlItemType.olAppointmentItem:
                    DateTime start = DateTime.Today.AddMinutes(Math.Ceiling(DateTime.Now.TimeOfDay.TotalMinutes / 30) * 30);
                    return new Appointment { Start = start, End = start.AddMinutes(30), Organizer = box.CurrentUser.Name };
                case OlItemType.olContactItem:
                    return new Contact();
                default:
                    return new Task();
            }
        }
    }

    public class Expl : Explorer
    {
        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        public Selection Selection
        {
            get
            {
                Mailbox b = Mailbox.box;
                return new Coll(b.Selection.Select(b.item).Where(i => i != null));
            }
        }

        /// <summary>
        /// Selects the items with these entry ids, as the user would, and tells the add-in.
        /// </summary>
        public void select(params string[] entryIds)
        {
            Mailbox.box.Selection = entryIds.ToList();
            Mailbox.raise(SelectionChange);
        }
    }

    /// <summary>
    /// An item's window. Displaying prints what Outlook would show; an appointment's window also
    /// opens the add-in's form region, which lives as long as the window.
    /// </summary>
    public class Insp : Inspector
    {
        Item item;
        object region;

        public Insp(Item item)
        {
            this.item = item;
        }

        public void Display(object modal)
        {
            Console.WriteLine("Outlook shows " + item.show());
            Appointment a = item as Appointment;
            if (a != null)
            {
                Mailbox.guard(() => region = new OLPlugin.EventFormRegion(Mailbox.box, a));
            }
        }
    }

    /// <summary>
    /// Outlook's collections (indexed from 1). Each is a snapshot, as the add-in changes folders
    /// while it walks them.
    /// </summary>
    public class Coll : List<object>, Folders, Accounts, AddressEntries, Selection, Items
    {
        public Coll(IEnumerable<object> items) : base(items)
        {
        }

        object Selection.this[object index] { get { return this[(int)index - 1]; } }
        object Items.this[object index] { get { return this[(int)index - 1]; } }

        public object GetLast()
        {
            return Count == 0 ? null : this[Count - 1];
        }

        public Items Restrict(string filter)
        {
            Func<Item, bool> match = parse(filter);
            return new Coll(this.Where(o => match((Item)o)));
        }

        /// <summary>
        /// Understands the filters QueryMaker writes: a comparison of urn:schemas:httpmail:date (a
        /// message's received time, another item's creation time) or urn:schemas:calendar:dtend
        /// (an appointment's end, a series' last end) with a date in the current culture; and
        /// %next7days% on a task's due date (property 0x8105 of the task property set).
        /// </summary>
        static Func<Item, bool> parse(string filter)
        {
            if (Regex.IsMatch(filter, @"^%next7days\\?\(""[^""]*/81050040""\\?\)%$"))
            {
                return i => i is Task && ((Task)i).DueDate >= DateTime.Today && ((Task)i).DueDate < DateTime.Today.AddDays(7);
            }
            Match m = Regex.Match(filter, @"^@SQL=\(""urn:schemas:(httpmail:date|calendar:dtend)"" (<=|>=|<|>|=) '([^']*)'\)$");
            if (!m.Success)
            {
                throw new COMException("Cannot parse condition: " + filter);
            }
            bool dtend = m.Groups[1].Value == "calendar:dtend";
            string op = m.Groups[2].Value;
            DateTime value = DateTime.Parse(m.Groups[3].Value);
            return i =>
            {
                DateTime? d = dtend ? i.dtend() : i.date();
                int c = d == null ? 0 : d.Value.CompareTo(value);
                return d != null && (op == "<" ? c < 0 : op == "<=" ? c <= 0 : op == ">" ? c > 0 : op == ">=" ? c >= 0 : c == 0);
            };
        }
    }

    public class Fold : Folder
    {
        public string Name { get; set; }
        public OlItemType DefaultItemType { get; set; }
        public List<Item> Items { get; set; } = new List<Item>();
        public List<Fold> Folders { get; set; } = new List<Fold>();

        Items MAPIFolder.Items
        {
            get
            {
                lock (Mailbox.box)
                {
                    return new Coll(Items);
                }
            }
        }

        Folders MAPIFolder.Folders { get { return new Coll(Folders); } }

        public Table GetTable(object filter, object contents)
        {
            throw new NotSupportedException("GetTable: LorraNo does not call it.");
        }

        internal IEnumerable<Fold> tree()
        {
            return new[] { this }.Concat(Folders.SelectMany(f => f.tree()));
        }
    }
}
