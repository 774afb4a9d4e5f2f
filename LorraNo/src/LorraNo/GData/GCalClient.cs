/*
 * Wraps a GData CalendarService signed in with one account's credentials and provides the calendar
 * operations the syncers use: log-on check, event queries, event creation and deletion, extended
 * properties, ACL sharing and free/busy lookup. Callbacks through GCalEventProcessor and
 * GCalAclProcessor let the caller stop a walk by returning false. tryLogOn, deleteEvent, UnshareTo
 * and shareTo catch failures and report them as false or null; the other calls let service
 * exceptions escape.
 */
using DDay.iCal;
using Google.GData.AccessControl;
using Google.GData.Calendar;
using Google.GData.Client;
using Google.GData.Extensions;
using LorraNo.Catalog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LorraNo.GData
{
    public class GCalClient
    {
        /// <summary>
        /// The default calendar's private full feed; event queries and inserts go to this address.
        /// </summary>
        private static String feedUri = "https://www.google.com/calendar/feeds/default/private/full";
        private CalendarService service;
        private string userEmail;
        public const string BUSY_FEED = "https://www.google.com/calendar/feeds/default/freebusy/busy_times/";
        /// <summary>
        /// The time part is a literal, so every date is formatted as its day at midnight whatever
        /// its actual time.
        /// </summary>
        public const string DATETIME_FORMAT = @"yyyy-MM-ddT00:00:00";


        /// <summary>
        /// The account address is kept apart from the service because shareTo builds the ACL feed
        /// URL from it.
        /// </summary>
        public GCalClient(string user, string password)
        {
            this.userEmail = user;
            service = new CalendarService("LorraNo-GDataClient");
            service.setUserCredentials(user, password);
        }

        public string userMail
        {
            get
            {
                return userEmail;
            }

            set
            {
                userEmail = value;
            }
        }

        public void getCalendars()
        {
            FeedQuery query = new FeedQuery();
            query.Uri = new Uri("http://www.google.com/calendar/feeds/default");
        }

        /// <summary>
        /// Runs a calendar-list query to prove the credentials work. A captcha request is rethrown
        /// so the caller can deal with it; any other error is logged and gives false.
        /// </summary>
        public bool tryLogOn()
        {
            FeedQuery query = new FeedQuery();
            query.Uri = new Uri("http://www.google.com/calendar/feeds/default");
            try
            {
                var events = service.Query(query);
                return true;
            }
            catch (CaptchaRequiredException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                Helpers.Log.info(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Hands each entry of the feed, in order, to proc and stops as soon as proc returns false.
        /// Errors from the query propagate.
        /// </summary>
        public void getEventInRange(DateTime startTime, DateTime endTime, GCalEventProcessor proc)
        {
            EventQuery query = new EventQuery();
            query.Uri = new Uri(feedUri);
            query.StartTime = startTime;
            query.EndTime = endTime;
            EventFeed feed = service.Query(query);
            for (int i = 0; i < feed.Entries.Count; i++)
            {
                EventEntry entry = feed.Entries[i] as EventEntry;
                if (!proc.processEventEntry(entry))
                {
                    break;
                }
            }
        }

        public void fullTextQuery(string queryString)
        {
            EventQuery query = new EventQuery();
            query.Uri = new Uri(feedUri);
            query.Query = queryString;
            EventFeed feed = service.Query(query);

            for (int i = 0; i < feed.Entries.Count; i++)
            {
            }
        }

        /** Add a new entry to default calendar */
        public EventEntry addEntry(EventEntry entry)
        {
            Uri postUri = new Uri(feedUri);

            return service.Insert(postUri, entry);
        }

        /// <summary>
        /// With recurData null the event gets one When from start to end; otherwise the recurrence
        /// text alone sets the timing and start and end are not used. The entry is inserted at
        /// once, and the copy the service returns is passed back.
        /// </summary>
        public EventEntry createEvent(String entryTitle, String content, String location, DateTime start, DateTime end, String recurData)
        {
            EventEntry entry = new EventEntry();

            entry.Title.Text = entryTitle;
            entry.Content.Content = content;
            Where eventLocation = new Where();

            eventLocation.ValueString = location;
            entry.Locations.Add(eventLocation);

            if (recurData == null)
            {
                // Use a <gd:when> tag to specify the time of the event
                When eventTime = new When();

                eventTime.StartTime = start;
                eventTime.EndTime = end;
                entry.Times.Add(eventTime);
            }
            else
            {
                // Use a <gd:recurrence> tag to specify the tiem of the event
                Recurrence recurrence = new Recurrence();
                recurrence.Value = recurData;
                entry.Recurrence = recurrence;
            }

            return addEntry(entry);
        }

        /// <summary>
        /// Adds the property and commits it with Update, returning the updated entry.
        /// </summary>
        public EventEntry addExtendedProperty(EventEntry entry, String name, String value)
        {
            ExtendedProperty property = new ExtendedProperty();
            property.Name = name;
            property.Value = value;
            entry.ExtensionElements.Add(property);
            return (EventEntry)entry.Update();
        }

        /// <summary>
        /// Only changes the local entry, so the caller must save it with a later Update or Insert.
        /// </summary>
        public static void addExtendedPropertyNoCommit(EventEntry entry, String name, String value)
        {
            ExtendedProperty property = new ExtendedProperty();
            property.Name = name;
            property.Value = value;
            entry.ExtensionElements.Add(property);
        }

        /// <summary>
        /// Any delete failure is swallowed and reported as false so deleteEvent can fall back.
        /// </summary>
        private bool tryDeleteEvent(EventEntry entry)
        {
            try
            {
                entry.Delete();
                return true;

            }catch(Exception)
            {
                
            }
            return false;
        }

        /// <summary>
        /// If the delete fails, the event is disabled instead: its title gets a -deleted suffix and
        /// the recurrence is removed. When it has times, they are replaced by one one-hour slot ten
        /// years in the past, so it drops out of current date ranges. True means either path
        /// succeeded.
        /// </summary>
        public bool deleteEvent(EventEntry entry)
        {
            if (tryDeleteEvent(entry))
            {
                Helpers.Log.error("Event deleted from google:" + entry.Title.Text);
                return true;
            }

            try
            {
                entry.Title.Text = entry.Title.Text + "-deleted";

                entry.Recurrence = null;
                
                if (entry.Times != null)
                {
                    entry.Times.Clear();
                    When be = new When();
                    be.StartTime = DateTime.Now.AddYears(-10);
                    be.EndTime = be.StartTime.AddHours(1);
                    be.AllDay = false;
                    entry.Times.Add(be);
                }

                entry.Update();
                Helpers.Log.error("Event deleted from google:" + entry.Title.Text);
                return true;
            }
            catch (Exception)
            {
                Helpers.Log.error("Failed to delete event from google:" + entry.Title.Text);
            }
            return false;
        }

        /// <summary>
        /// Changes the role on the given entry itself before committing, so the caller's object
        /// holds the new role even if Update throws.
        /// </summary>
        public AclEntry updateEntry(AclEntry entry, AclRole newRole)
        {
            entry.Role = newRole;
            return entry.Update() as AclEntry;
        }

        /// <summary>
        /// Revokes by setting the role to none rather than deleting the entry; any failure gives
        /// false.
        /// </summary>
        public bool UnshareTo(AclEntry entry)
        {
            try
            {
                updateEntry(entry, AclRole.ACL_NONE);
                return true;
            }catch(Exception)
            { }
            return false;
        }

        /// <summary>
        /// Grants the given address free/busy access through a user-scoped entry on the account's
        /// own ACL feed. The parameter hides the field of the same name, so the URL uses
        /// this.userEmail, the account address. Returns the stored entry, or logs the failure and
        /// returns null.
        /// </summary>
        public AclEntry shareTo(string userEmail)
        {
            try
            {
                AclEntry entry = new AclEntry();
                entry.Scope = new AclScope();
                entry.Scope.Type = "user";
                entry.Scope.Value = userEmail;
                entry.Role = AclRole.ACL_CALENDAR_FREEBUSY;
                Uri aclFeedUri = new Uri("https://www.google.com/calendar/feeds/" + this.userEmail + "/acl/full");
                AclEntry insertedEntry = service.Insert(aclFeedUri, entry);

                return insertedEntry;
            }catch(Exception e)
            {
                Helpers.Log.info("shareTo failed:" + e.Message + " " + userEmail);
            }
            return null;
        }

        /// <summary>
        /// Walks each calendar in the account's list and, for each one that links an access-control
        /// list, passes that list's entries to aclProcessor. A false return ends the whole walk,
        /// skipping the remaining calendars too.
        /// </summary>
        public void getAcls(GCalAclProcessor aclProcessor)
        {
            FeedQuery query = new FeedQuery();
            query.Uri = new Uri("http://www.google.com/calendar/feeds/default");
            var q = service.Query(query);
            foreach (AtomEntry calEntry in q.Entries)
            {
                AtomLink link = calEntry.Links.FindService("http://schemas.google.com/acl/2007#accessControlList", null);
                if (link != null)
                {
                    var aclFeed = service.Query(new AclQuery(link.HRef.ToString()));
                    foreach (AclEntry acl in aclFeed.Entries)
                    {
                        if (!aclProcessor.processAclEntry(acl))
                        {
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Requests the busy-times feed for user between the two dates and parses the XML directly.
        /// Each when child of each busy element becomes a When, with its startTime and endTime
        /// attributes parsed in the invariant culture and converted to local time. Elements are
        /// matched by local name, so namespaces are ignored, and a when lacking an attribute keeps
        /// that time at its default. Service errors propagate.
        /// </summary>
        public List<When> getFreeBusy(String user, DateTime startDate, DateTime endDate)
        {

            String url = BUSY_FEED + user + "?start-min=" + startDate.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture)
                                                    + "&start-max=" + endDate.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture);

            Uri uri = new Uri(url);
            XDocument doc;
            using (System.IO.Stream stream = service.Query(uri))
            {
                doc = XDocument.Load(stream);
            }
            XElement root = doc.Root;

            # region Get busy info
            IEnumerable<XElement> elements = root.Elements();
            List<When> whens = new List<When>();
            
            CultureInfo invariant = CultureInfo.InvariantCulture;
            
            foreach (XElement element in elements)
            {
                String ename = element.Name.LocalName;
                
                if (!ename.Equals("busy"))
                {
                    continue;
                }
                IEnumerable<XElement> busys = element.Elements();
                foreach (XElement busy in busys)
                {
                    String name = busy.Name.LocalName;

                    if (!name.Equals("when"))
                    {
                        continue;
                    }

                    var attributes = busy.Attributes();
                    When when = new When();

                    foreach (XAttribute attribute in attributes)
                    {

                        if (attribute.Name.LocalName.Equals("startTime"))
                        {
                            when.StartTime = DateTime.Parse(attribute.Value, invariant).ToLocalTime();
                        }
                        else if (attribute.Name.LocalName.Equals("endTime"))
                        {
                            when.EndTime = DateTime.Parse(attribute.Value, invariant).ToLocalTime();
                        }
                    }

                    whens.Add(when);
                }
            }
            return whens;

            # endregion Get busy info
        }

    }
}
