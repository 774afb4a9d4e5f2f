/*
 * Checks the calls the task pane page makes into BrowserDataSource. Each test loads a new mailbox
 * from the Mailbox JSON through Host.load, then asserts on the newline- and comma-separated
 * strings the page gets back. Some tests first run a syncer pass through Host.pass, or call
 * setProperties, so that the catalog holds contacts, settings or archives before the page calls
 * are checked. The "host" collection runs these tests one at a time, because they share the
 * catalog, the log and Console.Out. SharingTests reuses shown, which turns console output into
 * text the test can search.
 */
using System;
using System.IO;
using System.Linq;
using LorraNo.Catalog;
using LorraNo.Common;
using LorraNo.Shared;
using Outlook = Microsoft.Office.Interop.Outlook;
using Xunit;

namespace LorraNo.Tests
{
    /// <summary>
    /// The task pane page's calls into the add-in, made on a BrowserDataSource over the stand-in's
    /// session as the page makes them.
    /// </summary>
    [Collection("host")]
    public class PageApiTests
    {
        /// <summary>
        /// The mailbox uses single-quoted JSON. It holds a meeting and a mail whose sender display
        /// name has the "last, first" form with a comma, plus one calendar appointment with a
        /// single recipient of Type 0. It also holds two address-book contacts that can both match
        /// one name hint.
        /// </summary>
        const string Mailbox = @"{
  'CurrentUser': { 'Name': 'Pia Page', 'Address': 'pia@pageapi.example' },
  'Accounts': [ { 'UserName': 'Pia Page', 'SmtpAddress': 'pia@pageapi.example' } ],
  'Folders': [ { 'Name': 'pia@pageapi.example', 'Folders': [
    { 'Name': 'Inbox', 'Items': [
      { 'Kind': 'Meeting', 'EntryID': 'PAMEET1', 'Subject': 'Review', 'SenderName': 'Carl Quinn', 'SenderEmailAddress': 'carl@pageapi.example',
        'ReceivedTime': '2031-05-07T10:00:00', 'CreationTime': '2031-05-07T10:00:00' },
      { 'Kind': 'Mail', 'EntryID': 'PAMAIL1', 'Subject': 'Budget plan', 'Body': 'See the sheet.', 'SenderName': 'Vale, Dora',
        'SenderEmailAddress': 'DVale@PageApi.example', 'ReceivedTime': '2031-05-06T09:15:00', 'CreationTime': '2031-05-06T09:15:00',
        'Recipients': [ { 'Name': 'Pia Page', 'Address': 'pia@pageapi.example', 'Type': 1 } ],
        'Attachments': [ { 'FileName': 'sheet.csv', 'Content': 'a,b' } ] } ] },
    { 'Name': 'Sent Items' }, { 'Name': 'Deleted Items' }, { 'Name': 'Drafts' },
    { 'Name': 'Calendar', 'DefaultItemType': 'olAppointmentItem', 'Items': [
      { 'Kind': 'Appointment', 'EntryID': 'PAAPPT1', 'Subject': 'Sync', 'Start': '2031-05-08T14:00:00', 'End': '2031-05-08T15:00:00',
        'Organizer': 'Carl Quinn', 'Recipients': [ { 'Name': 'Carl Quinn', 'Address': 'carl@pageapi.example', 'Type': 0 } ] } ] },
    { 'Name': 'Tasks', 'DefaultItemType': 'olTaskItem' },
    { 'Name': 'Contacts', 'DefaultItemType': 'olContactItem', 'Items': [
      { 'Kind': 'Contact', 'FirstName': 'Carl', 'LastName': 'Quinn', 'Email1Address': 'carl@pageapi.example' },
      { 'Kind': 'Contact', 'FirstName': 'Quentin', 'LastName': 'Carlo', 'Email1Address': 'quentin@pageapi.example' } ] } ] } ]
}";

        /// <summary>
        /// The second constructor argument is always null here. Only CurrentEventAndAttendees
        /// passes an item, so only that test has an event for getCurrentEvent to describe.
        /// </summary>
        static BrowserDataSource page(Outlook.Application app, object currentItem = null)
        {
            return new BrowserDataSource(app.Session, null, currentItem);
        }

        /// <summary>
        /// The Ol2DBSyncer pass copies the address-book contacts into the catalog. Reading the
        /// selected mail then adds the Inbox sender as a contact with a lower-cased address, which
        /// the hint searches below depend on.
        /// </summary>
        [Fact]
        public void ContactsHintsAndCurrentUser()
        {
            Outlook.Application app = Host.load(Mailbox);
            Host.pass(new Ol2DBSyncer(app.Session));
            BrowserDataSource p = page(app);
            p.getSelectedMailInfo();   // meets "Vale, Dora" in the Inbox's last mail

            // A contact line starts with the email, then "none" while no Gmail address is known,
            // then the first and last name, a number and two flags, and ends with a newline.
            Assert.Contains("carl@pageapi.example,none,Carl,Quinn,0,False,False\n", p.getContacts());
            // The hint matches both contacts, one through its first name and the other through its
            // last name. The lower-case "quen" on the next line shows that case does not matter.
            Assert.Equal(new[] { "carl@pageapi.example", "quentin@pageapi.example" }, emails(p.getContactsByHint("Carl")));
            Assert.Equal(new[] { "quentin@pageapi.example" }, emails(p.getContactsByHint("quen")));
            Assert.Equal(new[] { "dvale@pageapi.example" }, emails(p.getContactsByHint("Dora")));
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                // The query names the sender's address in mixed case, but the value that comes
                // back is the lower-cased address the catalog stored.
                Assert.Equal("dvale@pageapi.example", catalog.stringFromQueryString("select email from contact where email='DVale@PageApi.example'"));
            }
            // The current user is reported under a fixed address rather than the account's SMTP
            // address. The first and last name are split from the user's display name.
            Assert.StartsWith("current@current,none,Pia,Page,", p.getCurrentUser());
        }

        /// <summary>
        /// Keeps the first comma field of each line and sorts the result, so the order of the
        /// page's output does not matter. The trailing newline leaves an empty last piece, which is
        /// dropped. For example, "b,x\na,y\n" gives ["a","b"].
        /// </summary>
        static string[] emails(string lines)
        {
            return lines.Split('\n').Where(l => l.Length > 0).Select(l => l.Split(',')[0]).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void CurrentEventAndAttendees()
        {
            Outlook.Application app = Host.load(Mailbox);
            Outlook.AppointmentItem appt = (Outlook.AppointmentItem)app.Session.GetItemFromID("PAAPPT1");
            BrowserDataSource p = page(app, appt);

            // The event text is the subject, two flags, and then the start time as an absolute
            // string, one per line, followed by the attendees.
            Assert.StartsWith("Sync\nTrue\nFalse\n" + Helpers.TimeConverter.dateTimeToAbsoluteString(appt.Start) + "\n", p.getCurrentEvent());
            Assert.Contains("carl@pageapi.example,", p.getCurrentEvent());
            p.addAttendee("Dora@PageApi.example", true);
            // Adding the same address again in a different case adds nothing. That is why the
            // count is 3: the original attendee plus the two new addresses.
            p.addAttendee("dora@pageapi.example", true);
            p.addAttendee("quentin@pageapi.example", false);
            Assert.Equal(3, appt.Recipients.Count);
            // A false second argument adds the attendee as recipient Type 2, which is Outlook's
            // optional-attendee type. True gives a required attendee.
            Assert.Equal(2, appt.Recipients[3].Type);
            p.removeAttendee("dora@pageapi.example");
            // The attendee that was added in mixed case is removed with a lower-case address. The
            // recipients left are the original one and the optional one, whose Name is just its
            // address.
            Assert.Equal(new[] { "Carl Quinn", "quentin@pageapi.example" }, Enumerable.Range(1, 2).Select(i => appt.Recipients[i].Name));
        }

        /// <summary>
        /// Redirects Console.Out for the duration of the call and returns what was written. The
        /// finally block puts the previous writer back even when the call throws, so later tests
        /// still print to the real console. Tests treat the captured text as the window the code
        /// displayed.
        /// </summary>
        internal static string shown(Action call)
        {
            TextWriter old = Console.Out;
            StringWriter w = new StringWriter();
            Console.SetOut(w);
            try { call(); } finally { Console.SetOut(old); }
            return w.ToString();
        }


        /// <summary>
        /// The createSchedule request has one value per line: a flag, the subject, the body, the
        /// length in minutes, and then one attendee address per line. The host server must be
        /// running during these calls.
        /// </summary>
        [Fact]
        public void CreateScheduleOpensMeetingWithConference()
        {
            Outlook.Application app = Host.load(Mailbox);
            BrowserDataSource p = page(app);
            p.setProperties("use_lorrano_conf=false\ndialin_number=555-0100\nconf_passcode=4242");
            using (new Host.Server())
            {
                bool made = false;
                string window = shown(() => made = p.createSchedule("true\nPlanning\nagenda\n30\nann@pageapi.example\nbob@pageapi.example"));

                Assert.True(made);
                DateTime now = DateTime.Now;
                // The expected start is the next half-hour boundary after now. For example, 10:12
                // gives 10:30 and 10:45 gives 11:00, and the end is 30 minutes later.
                DateTime start = now.Date.AddHours(now.Hour).AddMinutes(now.Minute < 30 ? 30 : 60);
                Assert.Contains("When: " + start + " - " + start.AddMinutes(30), window);
                Assert.Contains("Required: ann@pageapi.example; bob@pageapi.example", window);
                // With use_lorrano_conf set to false, the dial-in number and passcode from the
                // settings are written into the meeting text.
                Assert.Contains("dial 555-0100.", window);
                Assert.Contains("Participant Code 4242,", window);

                p.setProperties("use_lorrano_conf=true");
                // With use_lorrano_conf set to true, the dial-in becomes a marker text for the
                // user to fill in. A request with no attendee lines makes createSchedule return
                // false.
                Assert.Contains("dial ##Add your conference dialin number here##.", shown(() => p.createSchedule("true\nPlanning\n\n30\nann@pageapi.example")));
                Assert.False(p.createSchedule("true\nPlanning\n\n30"));
            }
        }

        /// <summary>
        /// The mail info is the subject, the entry ID, the received time in seconds, a 0 field, and
        /// then the sender's lower-cased address. The meeting item is reported the same way as a
        /// mail.
        /// </summary>
        [Fact]
        public void SelectedMailInfo()
        {
            Outlook.Application app = Host.load(Mailbox);
            BrowserDataSource p = page(app);
            ((OutlookStandIn.Expl)app.ActiveExplorer()).select("PAMEET1");
            Assert.StartsWith("Review\nPAMEET1\n" + Helpers.TimeConverter.dateTimeToSecond(new DateTime(2031, 5, 7, 10, 0, 0)) + "\n0\ncarl@pageapi.example,", p.getSelectedMailInfo());
            ((OutlookStandIn.Expl)app.ActiveExplorer()).select("PAMAIL1");
            string mail = "Budget plan\nPAMAIL1\n" + Helpers.TimeConverter.dateTimeToSecond(new DateTime(2031, 5, 6, 9, 15, 0)) + "\n0\ndvale@pageapi.example,";
            Assert.StartsWith(mail, p.getSelectedMailInfo());
            ((OutlookStandIn.Expl)app.ActiveExplorer()).select();
            // Calling select with no ID leaves nothing selected, yet the page still returns the
            // info of the last mail it reported.
            Assert.StartsWith(mail, p.getSelectedMailInfo());
        }

        /// <summary>
        /// Writes the account file that the host reads for this Gmail address, holding only its
        /// password. It returns the address so that callers can build settings from it inline.
        /// </summary>
        static string googleAccount(string email, string password)
        {
            File.WriteAllText(Host.googleAccountFile(email), "{ 'Password': '" + password + "' }");
            return email;
        }

        [Fact]
        public void SettingsRoundTripAndGmailCheck()
        {
            Outlook.Application app = Host.load(Mailbox);
            BrowserDataSource p = page(app);
            string gmail = googleAccount("pia.page@gmail.example", "s3cret=");

            // setProperties returns false because one line has no '='. The valid pairs on either
            // side of it are still stored, as the next asserts show.
            Assert.False(p.setProperties("gmail=" + gmail + "\ngmail_pass=s3cret=\nno pair here\nnotify_share=yes"));
            // getProperties takes a quoted, comma-separated list of keys. A value keeps its own
            // '=' because only the first '=' splits a line.
            Assert.Equal("gmail=pia.page@gmail.example\ngmail_pass=s3cret=\n", p.getProperties("'gmail','gmail_pass'"));
            Assert.Contains("notify_share=yes\n", p.getSettings());
            Assert.True(Property.getBoolProperty("notify_share"));
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                // The password row in the catalog does not hold the text that was typed.
                Assert.NotEqual("s3cret=", catalog.stringFromQueryString("select value from properties where key='gmail_pass'"));
            }
            Assert.True(p.validateGmail(gmail, "s3cret="));
            Assert.False(p.validateGmail(gmail, "wrong"));
        }

        [Fact]
        public void FollowUpReminderIsAddedMovedAndRemoved()
        {
            Outlook.Application app = Host.load(Mailbox);
            BrowserDataSource p = page(app);
            // Reminder times are exchanged as milliseconds, so the seconds value is multiplied by
            // 1000.
            long day1 = Helpers.TimeConverter.dateTimeToSecond(new DateTime(2031, 6, 2)) * 1000;
            long day2 = Helpers.TimeConverter.dateTimeToSecond(new DateTime(2031, 6, 9)) * 1000;

            // A request of "entryId\nmillis" makes an all-day calendar appointment on that day.
            // getMailReminders lists the reminders due that day as entryId, appointment ID, millis
            // and subject.
            Assert.True(p.setMailReminder("PAMAIL1\n" + day1));
            string listed = p.getMailReminders("" + day1);
            string apptId = listed.Split(',')[1];
            Assert.Equal("PAMAIL1," + apptId + "," + day1 + ",Budget plan\n", listed);
            Outlook.AppointmentItem appt = (Outlook.AppointmentItem)app.Session.GetItemFromID(apptId);
            Assert.Equal(new DateTime(2031, 6, 2), appt.Start);
            Assert.True(appt.AllDayEvent);

            // Setting another day for the same mail moves the existing appointment instead of
            // creating a second one: the ID stays the same, and only the start and the listing
            // change.
            Assert.True(p.setMailReminder("PAMAIL1\n" + day2));
            Assert.Equal("", p.getMailReminders("" + day1));
            Assert.Equal("PAMAIL1," + apptId + "," + day2 + ",Budget plan\n", p.getMailReminders("" + day2));
            Assert.Equal(new DateTime(2031, 6, 9), appt.Start);

            // A time of 0 removes the reminder and takes its appointment out of the Calendar
            // folder.
            Assert.True(p.setMailReminder("PAMAIL1\n0"));
            Assert.Equal("", p.getMailReminders("" + day2));
            Assert.DoesNotContain((OutlookStandIn.Item)appt, Host.folder(app, "Calendar").Items);
        }

        [Fact]
        public void ArchivedItemsAreFoundFromDateAndIds()
        {
            // The received times are rewritten so the mail is 2 days old and the meeting, turned
            // into a plain mail, is 60 days old.
            string recent = DateTime.Now.AddDays(-2).ToString("s"), old = DateTime.Now.AddDays(-60).ToString("s");
            Outlook.Application app = Host.load(Mailbox.Replace("2031-05-06T09:15:00", recent).Replace("2031-05-07T10:00:00", old)
                .Replace("'Kind': 'Meeting'", "'Kind': 'Mail'"));
            BrowserDataSource p = page(app);
            // The archive pass runs with a 30-day removal limit and a last content sync 61 days
            // back, so both mails are archived and the 60-day-old one is also removed from the
            // Inbox. The limit is set back to 0 before the checks.
            p.setProperties("auto_remove_mail_days=30\nlast_mail_content_sync_time=" + Helpers.TimeConverter.dateTimeToSecond(DateTime.Now.AddDays(-61)));
            Host.pass(new MailArchiveBuilder(app.Session));
            p.setProperties("auto_remove_mail_days=0");
            Assert.True(p.isInitialIndexComplete());

            Outlook.MailItem mail = (Outlook.MailItem)app.Session.GetItemFromID("PAMAIL1");
            // The page names an archived item by its received time in UTC, formatted as RFC 1123
            // ("r"), together with its entry ID and the item's MD5. These three values locate the
            // text file and the attachment folder.
            string date = string.Format("{0:r}", mail.ReceivedTime.ToUniversalTime());
            string md5 = ItemWrapper.itemMd5(ItemWrapper.toMail(mail));
            string text = p.getArchivePath(date, "PAMAIL1", md5);
            Assert.Contains("\nSubject:        Budget plan\n", File.ReadAllText(text));
            Assert.True(File.Exists(p.getAttachmentDir(date, "PAMAIL1") + "\\sheet.csv"));
            Assert.True(p.showItemByEntryId("PAMAIL1", date, md5));

            Outlook.MailItem expired = (Outlook.MailItem)app.Session.GetItemFromID("PAMEET1");
            Assert.DoesNotContain((OutlookStandIn.Item)expired, Host.folder(app, "Inbox").Items);
            expired.Delete();   // emptied from Deleted Items too
            date = string.Format("{0:r}", expired.ReceivedTime.ToUniversalTime());
            md5 = ItemWrapper.itemMd5(ItemWrapper.toMail(expired));
            // The expired mail no longer exists in Outlook at all, yet showItemByEntryId still
            // returns true and prints the sender taken from the archive.
            Assert.Contains("Outlook shows From: Carl Quinn", shown(() => Assert.True(p.showItemByEntryId("PAMEET1", date, md5))));
        }

        [Fact]
        public void NotificationTokenServerAndLog()
        {
            Outlook.Application app = Host.load(Mailbox);
            BrowserDataSource p = page(app);
            string gmail = googleAccount("pia.notify@gmail.example", "right");
            // With a wrong Gmail password and sync_gcal switched on, the calendar sync pass fails
            // to log on and leaves a notification. sync_gcal is switched off again right after.
            p.setProperties("gmail=" + gmail + "\ngmail_pass=wrong\nsync_gcal=true");
            LorraNo.GData.GDataClientFactory.instance.reset();
            new LorraNo.GData.OL2GCalSyncer(app.Session).sync();
            p.setProperties("sync_gcal=false");
            // A notification starts with a count line and then the message. A successful
            // validateGmail clears it, so the next read is empty.
            Assert.StartsWith("1\nFailed to logon to GMail\n", p.getNotification());
            Assert.True(p.validateGmail(gmail, "right"));
            Assert.Equal("", p.getNotification());

            using (Host.Server server = new Host.Server())
            {
                // getHttpToken hands the page the token of the server that is running at that
                // moment.
                Assert.Equal(server.token, p.getHttpToken());
            }
            // Messages from the page are written to LorraNo.log with the "WEB UI:" prefix.
            Assert.True(p.logMessage("page says hi"));
            Assert.Contains("WEB UI:page says hi", File.ReadAllText(Helpers.Settings.getLogDir() + "LorraNo.log"));
        }

        [Fact]
        public void PropertyReminderAndNameRules()
        {
            // A property splits at its first '=', so a value keeps any further '='. A text with no
            // '=' throws a plain Exception.
            Assert.Equal("pw=x=\n", new Property("pw=x=").toSourceString());
            Assert.Throws<Exception>(() => new Property("no pair"));
            Assert.False(new Property("k", "No").boolValue);
            Assert.True(new Property("k", "TRUE").boolValue);
            // boolValue accepts "No" and "TRUE" whatever their case, but "1" throws
            // FormatException, just as bool.Parse does.
            Assert.Throws<FormatException>(() => new Property("k", "1").boolValue);

            // A reminder text of "entryId\nmillis" gives an empty appointment field in its source
            // string. Without the second line, fromString returns null.
            Assert.Equal("E1,,1700000000000", MailReminder.fromString("E1\n1700000000000").toSourceString());
            Assert.Null(MailReminder.fromString("E1"));

            // A quoted "last, first" name is split into first and last name. setName puts the
            // first word of a plain name in fname and all the rest in lname.
            Contact c = new Contact("x@pageapi.example", "'Vale, Dora'");
            Assert.Equal(new[] { "Dora", "Vale" }, new[] { c.fname, c.lname });
            c.setName("Ann Lee Roe");
            Assert.Equal(new[] { "Ann", "Lee Roe" }, new[] { c.fname, c.lname });
        }
    }
}
