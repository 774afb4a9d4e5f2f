using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.GData.Calendar;
using LorraNo.Catalog;
using LorraNo.Common;
using LorraNo.GData;
using LorraNo.Shared;
using OutlookStandIn;
using Outlook = Microsoft.Office.Interop.Outlook;
using Xunit;

namespace LorraNo.Tests
{
    [Collection("host")]
    public class CalendarSyncTests
    {
        const string GMAIL = "cal8@gmail.example";
        const string FEED = "https://www.google.com/calendar/feeds/default/private/full";
        /// <summary>
        /// Events sit 40 days ahead at 10:00, so they lie in the future whenever the tests run;
        /// at() gives ISO times at hour offsets from it.
        /// </summary>
        static readonly DateTime day = DateTime.Today.AddDays(40).AddHours(10);

        static string at(int hours) { return day.AddHours(hours).ToString("s"); }

        const string G_ATTENDEE = "'Participants': [ { 'Email': 'zed8@partner.example', 'Rel': 'http://schemas.google.com/g/2005#event.attendee', 'Attendee_Type': { 'Value': 'http://schemas.google.com/g/2005#event.optional' } } ]";

        static string googleEvents()
        {
            // A single event with body, place, reminder and an optional attendee; a weekly series
            // of four Mondays organised by the Google account, given as DTSTART, DTEND and RRULE
            // text; and an event listing the Outlook user only as an attendee.
            return "{ 'Title': { 'Text': 'G8 single' }, 'Content': { 'Content': 'g body' }, 'Locations': [ { 'ValueString': 'Cafe' } ], 'Reminders': [ { 'Minutes': 15 } ], "
                + "'Times': [ { 'StartTime': '" + at(24) + "', 'EndTime': '" + at(25) + "' } ], " + G_ATTENDEE + " },"
                + "{ 'Title': { 'Text': 'G8 weekly' }, 'Recurrence': { 'Value': 'DTSTART:" + day.ToString("yyyyMMdd'T'HHmmss") + "\r\nDTEND:"
                + day.AddMinutes(30).ToString("yyyyMMdd'T'HHmmss") + "\r\nRRULE:FREQ=WEEKLY;COUNT=4;BYDAY=MO' }, "
                + "'Participants': [ { 'Email': '" + GMAIL + "', 'Rel': 'http://schemas.google.com/g/2005#event.organizer' } ] },"
                + "{ 'Title': { 'Text': 'G8 invited' }, 'Times': [ { 'StartTime': '" + at(48) + "', 'EndTime': '" + at(49) + "' } ], "
                + "'Participants': [ { 'Email': 'ann@corp.example', 'Rel': 'http://schemas.google.com/g/2005#event.attendee' } ] }";
        }

        static string outlookItems()
        {
            // An ordinary meeting where Ann is Type 0 beside a To and a CC recipient, a private
            // item, one with an empty subject, and one three days in the past.
            return "{ 'Kind': 'Appointment', 'Subject': 'O8 single', 'Body': 'plan', 'Location': 'Room 1', 'Organizer': 'Ann Lee', 'ReminderMinutesBeforeStart': 30, "
                + "'Start': '" + at(2) + "', 'End': '" + at(3) + "', 'Recipients': [ { 'Name': 'Ann Lee', 'Address': 'ann@corp.example', 'Type': 0 },"
                + " { 'Name': 'Dan Boss', 'Address': 'dan8@corp.example', 'Type': 1 }, { 'Name': 'Cleo Moss', 'Address': 'cleo8@corp.example', 'Type': 2 } ] },"
                + "{ 'Kind': 'Appointment', 'Subject': 'O8 private', 'Sensitivity': 'olPrivate', 'Start': '" + at(4) + "', 'End': '" + at(5) + "' },"
                + "{ 'Kind': 'Appointment', 'Subject': '', 'Start': '" + at(6) + "', 'End': '" + at(7) + "' },"
                + "{ 'Kind': 'Appointment', 'Subject': 'O8 past', 'Start': '" + DateTime.Today.AddDays(-3).ToString("s") + "', 'End': '" + DateTime.Today.AddDays(-3).AddHours(1).ToString("s") + "' }";
        }

        /// <summary>
        /// A mailbox with these calendar items, a Google account with these events, and the settings
        /// page's gmail, gmail_pass and sync_gcal.
        /// </summary>
        static Outlook.Application setUp(string items, string events, string settings)
        {
            // A new GUID-named folder per call keeps Google accounts from carrying over between
            // tests.
            string dir = Path.Combine(Path.GetTempPath(), "gstandin8-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("GOOGLE_STANDIN_DIR", dir);
            File.WriteAllText(Path.Combine(dir, GMAIL + ".json"), "{ 'Password': 'pw8', 'Events': [ " + events + " ] }");
            // Items are spliced into the Calendar folder by replacing the end of its JSON object.
            Outlook.Application app = Host.load(Host.Mailbox.Replace("'DefaultItemType': 'olAppointmentItem' }", "'DefaultItemType': 'olAppointmentItem', 'Items': [ " + items + " ] }"));
            // The client factory is reset so no client from an earlier test is reused.
            GDataClientFactory.instance.reset();
            new BrowserDataSource(app.Session, null, null).setProperties(settings);
            return app;
        }

        static OL2GCalSyncer syncer(Outlook.Application app)
        {
            return new OL2GCalSyncer(app.Session);
        }

        static CalendarService service()
        {
            CalendarService s = new CalendarService("tests");
            s.setUserCredentials(GMAIL, "pw8");
            return s;
        }

        static Dictionary<string, EventEntry> google()
        {
            EventQuery q = new EventQuery();
            q.Uri = new Uri(FEED);
            // Querying from a year back takes in every test event; ToDictionary throws on
            // duplicate titles, so duplicates also fail the test.
            q.StartTime = DateTime.Today.AddYears(-1);
            return service().Query(q).Entries.Cast<EventEntry>().ToDictionary(e => e.Title.Text);
        }

        static Dictionary<string, Appointment> calendar(Outlook.Application app)
        {
            // ToDictionary throws on duplicate subjects, so a doubled copy also fails the test.
            return ((Mailbox)app.Session).Folders[0].Folders.Find(f => f.Name == "Calendar").Items.Cast<Appointment>().ToDictionary(a => a.Subject);
        }

        static Outlook.Application synced()
        {
            Outlook.Application app = setUp(outlookItems(), googleEvents(), "gmail=" + GMAIL + "\ngmail_pass=pw8\nsync_gcal=true");
            Assert.True(syncer(app).sync());
            return app;
        }

        [Fact]
        public void PassCopiesEligibleEventsBothWaysAndPairsThem()
        {
            Outlook.Application app = synced();

            Dictionary<string, EventEntry> g = google();
            // Only O8 single reaches Google: the private, empty-subject and past items stay in
            // Outlook.
            Assert.Equal(new[] { "G8 invited", "G8 single", "G8 weekly", "O8 single" }, g.Keys.OrderBy(k => k));
            EventEntry o = g["O8 single"];
            Assert.Equal(new object[] { "plan", "Room 1", 30, day.AddHours(2), day.AddHours(3) },
                new object[] { o.Content.Content, o.Locations[0].ValueString, o.Reminder.Minutes, o.Times[0].StartTime, o.Times[0].EndTime });
            // Ann as Type 0 is left out; the To and CC addresses follow in order.
            Assert.Equal(new[] { "dan8@corp.example", "cleo8@corp.example" }, o.Participants.Select(p => p.Email));

            Dictionary<string, Appointment> ol = calendar(app);
            // The event where the Outlook user is only an attendee is not copied into Outlook.
            Assert.DoesNotContain("G8 invited", ol.Keys);
            Appointment s = ol["G8 single"];
            Assert.Equal(new object[] { "g body", "Cafe", 15, day.AddHours(24), day.AddHours(25) }, new object[] { s.Body, s.Location, s.ReminderMinutesBeforeStart, s.Start, s.End });
            Assert.Equal(new[] { "zed8@partner.example" }, s.Recipients.Select(r => r.Address));
            Pattern w = ol["G8 weekly"].Recurrence;
            // The series becomes a weekly Monday pattern of 4 occurrences starting at day, with no
            // recipients since only its organiser was listed.
            Assert.Equal(new object[] { Outlook.OlRecurrenceType.olRecursWeekly, Outlook.OlDaysOfWeek.olMonday, 4, day, 0 },
                new object[] { w.RecurrenceType, w.DayOfWeekMask, w.Occurrences, ol["G8 weekly"].Start, ol["G8 weekly"].Recipients.Count });

            foreach (string subject in new[] { "O8 single", "G8 single", "G8 weekly" })
            {
                string olId = ol[subject].GlobalAppointmentID;
                // Each copied pair is recorded: Outlook's GlobalAppointmentID maps to the Google
                // Uid, and a hash is stored for each side.
                Assert.Equal(g[subject].Uid.Value, SyncIdPair.getGidFromOlId(olId));
                Assert.NotNull(SyncIdPair.getOlmd5(olId));
                Assert.NotNull(SyncIdPair.getGmd5(g[subject].Uid.Value));
            }
        }

        [Fact]
        public void SecondPassCarriesEditsWithoutDuplicates()
        {
            Outlook.Application app = synced();
            Outlook.AppointmentItem mine = calendar(app)["O8 single"];
            mine.Location = "Room 9";
            mine.Start = day.AddHours(5);
            mine.ReminderSet = false;
            mine.Save();
            EventEntry theirs = google()["G8 single"];
            theirs.Title.Text = "G8 single v2";
            theirs.Update();
            EventEntry weekly = google()["G8 weekly"];
            // Moves the series from 10:00–10:30 to 11:00–11:30 by editing the times inside the
            // recurrence text.
            weekly.Recurrence.Value = weekly.Recurrence.Value.Replace("T1000", "T1100").Replace("T1030", "T1130");
            weekly.Update();

            Assert.True(syncer(app).sync());

            Dictionary<string, EventEntry> g = google();
            // Still four entries, so edits update existing events instead of adding new ones.
            Assert.Equal(4, g.Count);
            Assert.Equal(new object[] { "Room 9", day.AddHours(5) }, new object[] { g["O8 single"].Locations[0].ValueString, g["O8 single"].Times[0].StartTime });
            // Turning off the Outlook reminder removes the Google reminder.
            Assert.Null(g["O8 single"].Reminder);
            Dictionary<string, Appointment> ol = calendar(app);
            // Four Outlook items plus two copies; the renamed Google event arrives as "G8 single
            // v2" rather than as an extra item.
            Assert.Equal(6, ol.Count);
            Assert.Equal(new[] { "zed8@partner.example" }, ol["G8 single v2"].Recipients.Select(r => r.Address));
            // The weekly series picks up the one-hour shift.
            Assert.Equal(new[] { day.AddHours(1), day.AddHours(1.5) }, new[] { ol["G8 weekly"].Start, ol["G8 weekly"].End });
        }

        [Fact]
        public void PassRemovesFromEachSideWhatTheOtherDeleted()
        {
            Outlook.Application app = synced();
            Appointment mine = calendar(app)["O8 single"];
            mine.Delete();
            // One event is deleted on each side of the pair from the first pass.
            google()["G8 single"].Delete();

            Assert.True(syncer(app).sync());

            Assert.Equal(new[] { "G8 invited", "G8 weekly" }, google().Keys.OrderBy(k => k));
            Assert.DoesNotContain("G8 single", calendar(app).Keys);
            // The pairing record is removed along with the events.
            Assert.Null(SyncIdPair.getGidFromOlId(mine.GlobalAppointmentID));
        }

        [Fact]
        public void NothingMovesWhenSyncIsOffOrThePasswordIsWrong()
        {
            // With sync_gcal off, the pass succeeds without moving anything.
            Outlook.Application app = setUp(outlookItems(), googleEvents(), "gmail=" + GMAIL + "\ngmail_pass=pw8\nsync_gcal=false");
            Assert.True(syncer(app).sync());
            new BrowserDataSource(app.Session, null, null).setProperties("sync_gcal=true\ngmail_pass=wrong");
            GDataClientFactory.instance.reset();
            // With the wrong password the pass fails and neither side changes: Google keeps its 3
            // events and Outlook its 4 items.
            Assert.False(syncer(app).sync());
            Assert.Equal(3, google().Count);
            Assert.Equal(4, calendar(app).Count);
            BrowserDataSource page = new BrowserDataSource(app.Session, null, null);
            // A new page object still sees the Gmail failure notice.
            Assert.Contains(UINotification.MSG_GMAIL_FAILURE, page.getNotification());

            // After the right password is checked and saved, the next pass clears the notice and
            // copies O8 single, making 4 on Google.
            Assert.True(page.validateGmail(GMAIL, "pw8"));
            page.setProperties("gmail_pass=pw8");
            Assert.True(syncer(app).sync());
            Assert.DoesNotContain(UINotification.MSG_GMAIL_FAILURE, page.getNotification());
            Assert.Equal(4, google().Count);
        }

        /// <summary>
        /// Outlook pattern -> RRULE -> Outlook pattern; yearly Interval counts months (x12). Fields a type
        /// does not use hold what a new pattern gets from the 2031-01-06 start.
        /// </summary>
        [Theory]
        [InlineData(Outlook.OlRecurrenceType.olRecursDaily, 2, 2, 6, 0, 1, 5, null, "FREQ=DAILY;COUNT=5;INTERVAL=2")]
        [InlineData(Outlook.OlRecurrenceType.olRecursWeekly, 1, 20, 6, 0, 1, 8, null, "FREQ=WEEKLY;COUNT=8;BYDAY=TU,TH")]
        [InlineData(Outlook.OlRecurrenceType.olRecursMonthly, 1, 2, 15, 0, 1, 0, "2031-12-31", "FREQ=MONTHLY;UNTIL=20311231;BYMONTHDAY=15")]
        [InlineData(Outlook.OlRecurrenceType.olRecursMonthNth, 1, 4, 6, 2, 1, 0, null, "FREQ=MONTHLY;BYDAY=2TU")]
        [InlineData(Outlook.OlRecurrenceType.olRecursYearly, 24, 2, 1, 0, 4, 3, null, "FREQ=YEARLY;COUNT=3;INTERVAL=2;BYMONTHDAY=1;BYMONTH=4")]
        [InlineData(Outlook.OlRecurrenceType.olRecursYearNth, 12, 32, 6, 5, 11, 0, null, "FREQ=YEARLY;BYDAY=-1FR;BYMONTH=11")]
        public void RecurrenceBecomesRruleAndBack(Outlook.OlRecurrenceType type, int interval, int mask, int dayOfMonth, int instance, int month, int count, string until, string rule)
        {
            DateTime start = new DateTime(2031, 1, 6, 9, 0, 0);
            Pattern p = new Pattern { RecurrenceType = type, Interval = interval, DayOfWeekMask = (Outlook.OlDaysOfWeek)mask, DayOfMonth = dayOfMonth,
                Instance = instance, MonthOfYear = month, Occurrences = count, PatternStartDate = start.Date, PatternEndDate = until == null ? (DateTime?)null : DateTime.Parse(until) };
            Appointment item = new Appointment { Subject = "r8", Start = start, End = start.AddHours(1), Recurrence = p };
            EventEntry entry = new EventEntry();
            EventConverter.olEvent2EventEntry(item, entry);
            // Mask 20 is olTuesday (4) plus olThursday (16), giving BYDAY=TU,TH; yearly Interval
            // 24 months gives INTERVAL=2 and 12 gives none; Instance 5 with olFriday (32) gives
            // -1FR; 0 occurrences and no end date give neither COUNT nor UNTIL.
            Assert.Equal("RRULE:" + rule, EventConverter.extractRule(entry.Recurrence.Value));

            Appointment back = new Appointment { Start = start, End = start.AddHours(1) };
            EventConverter.GRecurrence2OlRecurrence(entry, ((Outlook.AppointmentItem)back).GetRecurrencePattern(), false);
            Pattern q = back.Recurrence;
            // Every field must come back as it was, including those the type does not use.
            Assert.Equal(new object[] { p.RecurrenceType, p.Interval, p.DayOfWeekMask, p.DayOfMonth, p.Instance, p.MonthOfYear, p.Occurrences, p.PatternEndDate },
                new object[] { q.RecurrenceType, q.Interval, q.DayOfWeekMask, q.DayOfMonth, q.Instance, q.MonthOfYear, q.Occurrences, q.PatternEndDate });
        }

        [Fact]
        public void HashesAndSignaturesSurviveARoundTrip()
        {
            // The Google account starts empty, and a weekly Tuesday and Thursday item is added to
            // the Outlook items.
            Outlook.Application app = setUp(outlookItems() + ", { 'Kind': 'Appointment', 'Subject': 'O8 weekly', 'Body': 'standup', 'ReminderMinutesBeforeStart': 5, 'Start': '" + at(1) + "', 'End': '" + at(2)
                + "', 'Recurrence': { 'RecurrenceType': 'olRecursWeekly', 'DayOfWeekMask': 'olTuesday, olThursday', 'Occurrences': 8 } }", "", "gmail=" + GMAIL + "\ngmail_pass=pw8\nsync_gcal=true");
            foreach (string subject in new[] { "O8 single", "O8 weekly" })
            {
                Outlook.AppointmentItem item = calendar(app)[subject];
                EventEntry entry = new EventEntry();
                EventConverter.olEvent2EventEntry(item, entry);
                // The entry is inserted straight through the service, not by the syncer.
                EventEntry stored = service().Insert(new Uri(FEED), entry);
                Outlook.AppointmentItem copy = (Outlook.AppointmentItem)app.CreateItem(Outlook.OlItemType.olAppointmentItem);
                EventConverter.eventEntry2OlEvent(stored, copy, false);

                // The Outlook hash is unchanged after Outlook to Google and back.
                Assert.Equal(EventConverter.itemMd5(item), EventConverter.itemMd5(copy));
                // The entry returned by the insert hashes the same as the one a later query
                // returns.
                Assert.Equal(EventConverter.entryMd5(stored), EventConverter.entryMd5(google()[subject]));
                Assert.Equal(EventConverter.itemSigMd5(item), EventConverter.itemSigMd5(copy));
                // The signature is compared across the two sides only for non-recurring items.
                if (!item.IsRecurring)
                {
                    Assert.Equal(EventConverter.itemSigMd5(item), EventConverter.entrySigMd5(stored));
                }
            }
        }
    }
}
