/*
 * Checks the mail archive builder: which mailbox items it writes as text files under
 * mroot/year/month/day, how those files and their attachments look, that a second pass changes
 * nothing, that mail older than the auto-remove setting is kept as a .msg and moved to Deleted
 * Items, and how far back a pass reaches. Box is a mailbox template whose ITEMS and DAY markers
 * each test replaces. pass() syncs accounts and clears the last sync time before one reflective
 * pass, so each run covers the whole history.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LorraNo.Catalog;
using LorraNo.Common;
using LorraNo.Shared;
using Xunit;

namespace LorraNo.Tests
{
    [Collection("host")]
    public class ArchiveTests
    {
        /// <summary>
        /// Deleted Items and Junk E-mail each hold one mail and Calendar holds a weekly
        /// appointment; of these only the appointment reaches the archive.
        /// </summary>
        const string Box = @"{
  'CurrentUser': { 'Name': 'Ann Lee', 'Address': 'ann@arch7.example' },
  'Accounts': [ { 'UserName': 'Ann Lee', 'SmtpAddress': 'ann@arch7.example' } ],
  'Directory': [ { 'Name': 'Dan Boss', 'PrimarySmtpAddress': 'dan@arch7.example', 'Address': '/o=Arch7/cn=dan' } ],
  'Folders': [ { 'Name': 'ann@arch7.example', 'Folders': [
    { 'Name': 'Inbox', 'Items': [ ITEMS ] },
    { 'Name': 'Deleted Items', 'Items': [ { 'Kind': 'Mail', 'EntryID': 'a7-del', 'Subject': 'Gone', 'SenderEmailAddress': 'bob@arch7.example', 'ReceivedTime': 'DAYT08:00:00' } ] },
    { 'Name': 'Junk E-mail', 'Items': [ { 'Kind': 'Mail', 'EntryID': 'a7-junk', 'Subject': 'Win', 'SenderEmailAddress': 'spam@arch7.example', 'ReceivedTime': 'DAYT08:00:00' } ] },
    { 'Name': 'Calendar', 'DefaultItemType': 'olAppointmentItem', 'Items': [
      { 'Kind': 'Appointment', 'EntryID': 'a7-ap', 'Subject': 'Review', 'Organizer': 'Ann Lee', 'Start': 'DAYT15:00:00', 'End': 'DAYT16:00:00',
        'Recurrence': { 'RecurrenceType': 'olRecursWeekly', 'DayOfWeekMask': 'olMonday', 'Occurrences': 3 } } ] } ] } ]
}";

        /// <summary>
        /// Covers a mail with To and CC recipients including a "Last, First" name, attachments
        /// whose names climb out of the folder, an Exchange (EX) sender listed in Directory, a
        /// sharing request and a meeting item.
        /// </summary>
        const string Items = @"
      { 'Kind': 'Mail', 'EntryID': 'a7-cc', 'Subject': 'Budget', 'Body': 'Numbers.', 'SenderName': 'Bob Ray', 'SenderEmailAddress': 'bob@arch7.example',
        'ReceivedTime': 'DAYT09:15:00', 'Recipients': [ { 'Name': 'Ann Lee', 'Address': 'ann@arch7.example', 'Type': 1 },
          { 'Name': 'Moss, Cleo', 'Address': 'cleo@arch7.example', 'Type': 2 }, { 'Name': 'Dee Fox', 'Address': 'dee@arch7.example', 'Type': 2 } ] },
      { 'Kind': 'Mail', 'EntryID': 'a7-att', 'Subject': 'Files', 'SenderName': 'Bob Ray', 'SenderEmailAddress': 'bob@arch7.example', 'ReceivedTime': 'DAYT10:00:00',
        'Attachments': [ { 'FileName': 'report.txt', 'Content': 'r' }, { 'FileName': 'image001.png', 'Content': 'logo' },
          { 'FileName': '..\\..\\evil.txt', 'Content': 'e' }, { 'FileName': '../up.txt', 'Content': 'u' }, { 'FileName': '..', 'Content': 'd' } ] },
      { 'Kind': 'Mail', 'EntryID': 'a7-ex', 'Subject': 'Chart', 'SenderName': 'Dan Boss', 'SenderEmailType': 'EX', 'SenderEmailAddress': '/o=Arch7/cn=dan', 'ReceivedTime': 'DAYT11:00:00' },
      { 'Kind': 'Mail', 'EntryID': 'a7-inv', 'Subject': 'Request to share calendar availability via LorraNo', 'SenderEmailAddress': 'bob@arch7.example', 'ReceivedTime': 'DAYT12:00:00' },
      { 'Kind': 'Meeting', 'EntryID': 'a7-mt', 'Subject': 'Plan', 'SenderName': 'Bob Ray', 'SenderEmailAddress': 'bob@arch7.example', 'ReceivedTime': 'DAYT13:00:00' }";

        /// <summary>
        /// One archive (and expiry) pass of a new builder, as after a start of Outlook, over the
        /// whole history.
        /// </summary>
        static void pass(Microsoft.Office.Interop.Outlook.Application app)
        {
            MasterSyncer.instance.syncAccounts();
            // A last sync time of 0 gives the widest window, as MailSyncWindowFollowsLastSyncTime
            // asserts.
            Property.setProperty("last_mail_content_sync_time", "0");
            Host.pass(new MailArchiveBuilder(app.Session));
        }

        [Fact]
        public void ArchivePassWritesEachItemOnce()
        {
            // Replacing DAY in every date puts all items on 2012-03-05, so they share one day
            // folder.
            Microsoft.Office.Interop.Outlook.Application app = Host.load(Box.Replace("ITEMS", Items).Replace("DAY", "2012-03-05"));
            pass(app);
            string day = Helpers.Utils.userDataPath() + "/mroot/2012/03/05/";
            string[] texts = Directory.GetFiles(day, "*.txt");
            // Substring(16) drops the padded "message-id:     " label; a7-del, a7-junk and the
            // sharing request a7-inv get no text file.
            Assert.Equal(new[] { "a7-ap", "a7-att", "a7-cc", "a7-ex", "a7-mt" },
                texts.Select(t => File.ReadAllLines(t).First(l => l.StartsWith("message-id:")).Substring(16)).OrderBy(s => s));
            string cc = texts.Single(t => File.ReadAllText(t).Contains("a7-cc"));
            // Archived text files are left read-only.
            Assert.True(new FileInfo(cc).IsReadOnly);
            // In the expected text "Moss, Cleo" becomes "Cleo Moss", the local 9:15 is shown in
            // UTC as GMT, ThreadId is the file's own name and GroupId is the Inbox item's
            // ConversationIndex.
            Assert.Equal("From:           Bob Ray <bob@arch7.example>\n" +
                "To:             Ann Lee <ann@arch7.example>\n" +
                "CC:             Cleo Moss <cleo@arch7.example>,Dee Fox <dee@arch7.example>\n" +
                "Date:           Mon, 05 Mar 2012 " + new DateTime(2012, 3, 5, 9, 15, 0).ToUniversalTime().ToString("HH:mm:ss") + " GMT\n" +
                "message-id:     a7-cc\nSubject:        Budget\nMessageType:    email\n" +
                "ThreadId:       " + Path.GetFileNameWithoutExtension(cc) + "\nConversationTopic:Budget\n" +
                "GroupId:        " + Host.folder(app, "Inbox").Items[0].ConversationIndex + "\n\nNumbers.\n",
                File.ReadAllText(cc).TrimStart('\uFEFF').Replace(Environment.NewLine, "\n"));
            // The Attachment header keeps the names as given, leaving out only image001.png.
            Assert.Contains("Attachment:     report.txt,..\\..\\evil.txt,../up.txt,..", File.ReadAllText(texts.Single(t => File.ReadAllText(t).Contains("a7-att"))));
            string atts = day + OLUtils.calculateMD5Hash("a7-att");
            // Only base names are written, into a folder named by the MD5 of the entry ID;
            // image001.png and the bare ".." are not saved.
            Assert.Equal(new[] { "evil.txt", "report.txt", "up.txt" }, Directory.GetFiles(atts).Select(Path.GetFileName).OrderBy(s => s));
            Assert.Equal(new[] { Path.GetFileName(atts) }, Directory.GetDirectories(day).Select(Path.GetFileName));
            // No attachment lands outside the day folder.
            Assert.False(File.Exists(day + "../evil.txt"));

            string lists = string.Join("", Directory.GetFiles(Helpers.Utils.userDataPath() + "/toindex", "*.mlst").Select(File.ReadAllText));
            // Every archived file is listed in some .mlst file under toindex.
            Assert.All(texts, t => Assert.Contains(Path.GetFileName(t), lists));
            Assert.NotEqual(0, Property.getLongProperty("last_mail_content_sync_time"));
            Assert.True(StateControl.instance.initialArchiveCompleted);

            // Write times are kept so the second pass can be shown to rewrite no file and add no
            // index list.
            DateTime[] written = texts.Select(File.GetLastWriteTimeUtc).ToArray();
            pass(app);
            Assert.Equal(texts, Directory.GetFiles(day, "*.txt"));
            Assert.Equal(written, texts.Select(File.GetLastWriteTimeUtc));
            Assert.Equal(lists, string.Join("", Directory.GetFiles(Helpers.Utils.userDataPath() + "/toindex", "*.mlst").Select(File.ReadAllText)));
        }

        [Fact]
        public void ExpiredArchivedMailIsSavedAndDeleted()
        {
            // Received two days ago, well inside the 30-day limit set below; the old mail falls on
            // DAY in 2012.
            string recent = @"{ 'Kind': 'Mail', 'EntryID': 'a7-new', 'Subject': 'New', 'SenderEmailAddress': 'bob@arch7.example', 'ReceivedTime': '"
                + DateTime.Now.AddDays(-2).ToString("s") + "' }";
            string old = "{ 'Kind': 'Mail', 'EntryID': 'a7-old', 'Subject': 'Old', 'SenderEmailAddress': 'bob@arch7.example', 'ReceivedTime': 'DAYT09:00:00' }";
            Microsoft.Office.Interop.Outlook.Application app = Host.load(Box.Replace("ITEMS", recent + "," + old).Replace("DAY", "2012-04-03"));
            // The limit goes through the settings page, and the finally block puts it back to 0 so
            // later tests in the collection keep their mail.
            Assert.True(new BrowserDataSource(null, null, null).setProperties("auto_remove_mail_days=30"));
            try
            {
                pass(app);
            }
            finally
            {
                Property.setProperty("auto_remove_mail_days", "0");
            }
            string day = Helpers.Utils.userDataPath() + "/mroot/2012/04/03/";
            string text = Directory.GetFiles(day, "*.txt").Single(t => File.ReadAllText(t).Contains("a7-old"));
            // The expired mail keeps a .msg copy beside its text file.
            Assert.True(File.Exists(Path.ChangeExtension(text, ".msg")));
            Assert.Equal(new[] { "a7-new" }, Host.folder(app, "Inbox").Items.Select(i => i.EntryID));
            // The old mail moves to Deleted Items after the mail already there; the recent one
            // stays in Inbox and junk is untouched.
            Assert.Equal(new[] { "a7-del", "a7-old" }, Host.folder(app, "Deleted Items").Items.Select(i => i.EntryID));
            Assert.Equal(new[] { "a7-junk" }, Host.folder(app, "Junk E-mail").Items.Select(i => i.EntryID));
        }

        [Fact]
        public void MailSyncWindowFollowsLastSyncTime()
        {
            MasterSyncer.instance.syncAccounts();
            // Only the window is computed here, so no session is needed.
            MailArchiveBuilder builder = new MailArchiveBuilder(null);
            MethodInfo hours = typeof(MailArchiveBuilder).GetMethod("getMailSyncHours", BindingFlags.NonPublic | BindingFlags.Instance);
            Property.setProperty("last_mail_content_sync_time", "0");
            // A last sync time of 0 gives 7300 days expressed in hours.
            Assert.Equal(7300 * 24, hours.Invoke(builder, null));
            Property.setProperty("last_mail_content_sync_time", "" + Helpers.TimeConverter.dateTimeToSecond(DateTime.Now.AddSeconds(-9000)));
            // A last sync 9000 seconds (2.5 hours) ago gives 2 + 7 * 24 hours.
            Assert.Equal(2 + 7 * 24, hours.Invoke(builder, null));
            // Once initialSyncDone is set, the window is 3 hours whatever the last sync time.
            typeof(MailArchiveBuilder).GetField("initialSyncDone", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(builder, true);
            Assert.Equal(3, hours.Invoke(builder, null));
        }
    }
}
