// Stands in for Google's GData .NET client, namespace Google.GData.Calendar, and for the calendar
// service behind it: sign-in, the calendar list, events, sharing rules and free/busy times, all
// kept in the account files of StandInAccount.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Google.GData.AccessControl;
using Google.GData.Client;
using Google.GData.Extensions;
using Newtonsoft.Json;

namespace Google.GData.Calendar
{
    public class EventEntry : AtomEntry
    {
        public class UidValue
        {
            public string Value { get; set; }
        }

        public EventEntry()
        {
            Locations = new List<Where>();
            Times = new List<When>();
            Reminders = new List<Reminder>();
            Participants = new List<Who>();
            ExtensionElements = new List<ExtendedProperty>();
        }

        public List<Where> Locations { get; private set; }

        /// <summary>
        /// For a recurring event the service sets this to the first occurrence's times.
        /// </summary>
        public List<When> Times { get; private set; }

        public Recurrence Recurrence { get; set; }

        public List<Reminder> Reminders { get; private set; }

        [JsonIgnore]
        public Reminder Reminder
        {
            get
            {
                return Reminders.Count > 0 ? Reminders[0] : null;
            }
        }

        public List<Who> Participants { get; private set; }

        public List<ExtendedProperty> ExtensionElements { get; private set; }

        /// <summary>
        /// Assigned by the service on insert.
        /// </summary>
        public UidValue Uid { get; set; }

        public void Delete()
        {
            if (Service == null)
            {
                throw new InvalidOperationException("The entry was not read from the service");
            }
            Service.delete(this);
        }
    }

    public class EventFeed : AtomFeed
    {
    }

    public class EventQuery : FeedQuery
    {
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Left unset, the range has no end.
        /// </summary>
        public DateTime EndTime { get; set; }

        /// <summary>
        /// Text the title or description must contain, ignoring case.
        /// </summary>
        public string Query { get; set; }
    }

    /// <summary>
    /// Each request loads the signed-in account's file and fails when it is missing or its
    /// password differs; each change is saved to the file at once.
    /// </summary>
    public class CalendarService
    {
        private const string ACL_REL = "http://schemas.google.com/acl/2007#accessControlList";
        private string user;
        private string password;

        public CalendarService(string applicationName)
        {
        }

        public void setUserCredentials(string user, string password)
        {
            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// An AclQuery lists the rules of the account's calendar; any other query lists the
        /// account's calendars, which is its one calendar with a link to its rules.
        /// </summary>
        public AtomFeed Query(FeedQuery query)
        {
            StandInAccount account = StandInAccount.signIn(user, password);
            AtomFeed feed = new AtomFeed();
            if (!(query is AclQuery))
            {
                AtomEntry calendar = new AtomEntry();
                calendar.Title.Text = user;
                calendar.Links.Add(new AtomLink(ACL_REL, "https://www.google.com/calendar/feeds/" + user + "/acl/full"));
                feed.Entries.Add(calendar);
                return feed;
            }
            checkOwner(query.Uri);
            foreach (KeyValuePair<string, string> rule in account.Acl)
            {
                feed.Entries.Add(aclEntry(rule.Key, rule.Value));
            }
            return feed;
        }

        /// <summary>
        /// The account's events that overlap StartTime..EndTime (see Occurrences.mayOverlap for
        /// recurring ones) and contain the Query text if one is given.
        /// </summary>
        public EventFeed Query(EventQuery query)
        {
            StandInAccount account = StandInAccount.signIn(user, password);
            DateTime end = query.EndTime == default(DateTime) ? DateTime.MaxValue : query.EndTime;
            EventFeed feed = new EventFeed();
            foreach (EventEntry entry in account.Events)
            {
                bool inRange = entry.Recurrence != null
                    ? Occurrences.mayOverlap(entry, query.StartTime, end)
                    : entry.Times.Exists(w => w.StartTime < end && w.EndTime > query.StartTime);
                if (inRange && (query.Query == null || contains(entry.Title.Text, query.Query) || contains(entry.Content.Content, query.Query)))
                {
                    entry.Service = this;
                    feed.Entries.Add(entry);
                }
            }
            return feed;
        }

        /// <summary>
        /// The free/busy feed BUSY_FEED + user + "?start-min=..&start-max=..": an XML document
        /// whose root holds one busy element per busy time of that user's events in the range,
        /// each with a when element whose startTime and endTime are in UTC. Refused unless the user
        /// is the signed-in account or shares a role other than none with it.
        /// </summary>
        public Stream Query(Uri uri)
        {
            StandInAccount.signIn(user, password);
            string owner = Uri.UnescapeDataString(uri.Segments[uri.Segments.Length - 1]);
            StandInAccount calendar = StandInAccount.load(owner);
            string role;
            if (!owner.Equals(user, StringComparison.OrdinalIgnoreCase)
                && (!calendar.Acl.TryGetValue(user, out role) || role == AclRole.ACL_NONE.Value))
            {
                throw new UnauthorizedAccessException(owner + " does not share the calendar with " + user);
            }
            DateTime from = DateTime.MinValue;
            DateTime to = DateTime.MaxValue;
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                string[] parts = pair.Split('=');
                if (parts[0] == "start-min")
                {
                    from = DateTime.Parse(Uri.UnescapeDataString(parts[1]), CultureInfo.InvariantCulture);
                }
                else if (parts[0] == "start-max")
                {
                    to = DateTime.Parse(Uri.UnescapeDataString(parts[1]), CultureInfo.InvariantCulture);
                }
            }
            XElement root = new XElement("feed");
            foreach (EventEntry entry in calendar.Events)
            {
                foreach (When busy in Occurrences.within(entry, from, to))
                {
                    root.Add(new XElement("busy", new XElement("when",
                        new XAttribute("startTime", utc(busy.StartTime)),
                        new XAttribute("endTime", utc(busy.EndTime)))));
                }
            }
            MemoryStream stream = new MemoryStream();
            new XDocument(root).Save(stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// An AclEntry becomes (or replaces) the rule for its scope on the calendar of the feed;
        /// an EventEntry is added to the account's calendar and gets its Uid.
        /// </summary>
        public TEntry Insert<TEntry>(Uri feedUri, TEntry entry) where TEntry : AtomEntry
        {
            StandInAccount account = StandInAccount.signIn(user, password);
            AclEntry rule = entry as AclEntry;
            if (rule != null)
            {
                checkOwner(feedUri);
                return (TEntry)(AtomEntry)putRule(account, rule);
            }
            EventEntry stored = StandInAccount.copy((EventEntry)(AtomEntry)entry);
            stored.Uid = new EventEntry.UidValue { Value = Guid.NewGuid().ToString("N") };
            account.Events.Add(stored);
            return (TEntry)(AtomEntry)putEvent(account, stored, account.Events.Count - 1);
        }

        internal AtomEntry update(AtomEntry entry)
        {
            StandInAccount account = StandInAccount.signIn(user, password);
            AclEntry rule = entry as AclEntry;
            if (rule != null)
            {
                return putRule(account, rule);
            }
            EventEntry changed = (EventEntry)entry;
            return putEvent(account, StandInAccount.copy(changed), indexOf(account, changed));
        }

        internal void delete(EventEntry entry)
        {
            StandInAccount account = StandInAccount.signIn(user, password);
            account.Events.RemoveAt(indexOf(account, entry));
            account.save();
        }

        private AclEntry putRule(StandInAccount account, AclEntry rule)
        {
            account.Acl[rule.Scope.Value] = rule.Role.Value;
            account.save();
            return aclEntry(rule.Scope.Value, rule.Role.Value);
        }

        private EventEntry putEvent(StandInAccount account, EventEntry stored, int index)
        {
            Occurrences.normalize(stored);
            account.Events[index] = stored;
            account.save();
            stored.Service = this;
            return stored;
        }

        private AclEntry aclEntry(string scope, string role)
        {
            AclEntry entry = new AclEntry();
            entry.Scope = new AclScope { Type = "user", Value = scope };
            entry.Role = new AclRole(role);
            entry.Service = this;
            return entry;
        }

        private static int indexOf(StandInAccount account, EventEntry entry)
        {
            int index = account.Events.FindIndex(e => e.Uid.Value == entry.Uid.Value);
            if (index < 0)
            {
                throw new InvalidOperationException("No event " + entry.Uid.Value);
            }
            return index;
        }

        /// <summary>
        /// An ACL feed .../calendar/feeds/EMAIL/acl/full may only be used by EMAIL's own account.
        /// </summary>
        private void checkOwner(Uri aclFeed)
        {
            string owner = Uri.UnescapeDataString(aclFeed.Segments[3].TrimEnd('/'));
            if (!owner.Equals(user, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(user + " does not own the calendar of " + owner);
            }
        }

        private static bool contains(string text, string part)
        {
            return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string utc(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
