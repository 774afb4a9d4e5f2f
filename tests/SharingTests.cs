/*
 * Tests the calendar-sharing path end to end. load builds a mailbox with directory entries and a
 * Gmail account for one test letter, and contact adds catalog rows with a chosen share_to state.
 * The tests then run LorraNoSyncer, GAclSyncer or GCalBusyFreeSyncer passes or page calls, and
 * check the catalog, the Acl and Events in the Google account files, and the busy maps. State is
 * shared through ds_app, the singleton instances and the catalog, so each test suffixes its
 * addresses with its own letter. A busy map is a ulong with one bit per half hour of the day, bit
 * 0 starting at midnight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Community.CsharpSqlite.SQLiteClient;
using Google.GData.Extensions;
using LorraNo.Catalog;
using LorraNo.Common;
using LorraNo.GData;
using LorraNo.Helpers;
using LorraNo.InboxData;
using LorraNo.Shared;
using Newtonsoft.Json.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;
using Xunit;

namespace LorraNo.Tests
{
    /// <summary>
    /// LorraNo service, calendar sharing and Google busy/free, driven as the page and the syncers'
    /// passes do. Each test has its own addresses, suffixed with its letter.
    /// </summary>
    [Collection("host")]
    public class SharingTests
    {
        /// <summary>
        /// The user data folder with a trailing slash; registrations.json is read from it.
        /// </summary>
        static readonly string Data = Utils.userDataPath() + "/";
        /// <summary>
        /// Two days ahead, so the seeded busy times are in the future. A day in the past yields "0"
        /// in DayBusyMapComesFromOutlookAndGoogle.
        /// </summary>
        static readonly DateTime Day = DateTime.Today.AddDays(2);

        /// <summary>
        /// Holds the application from the most recent load, because load returns only the data
        /// source while some tests need the Sent Items folder.
        /// </summary>
        static Outlook.Application ds_app;

        /// <summary>
        /// Replaces X with the test letter and DAY with the date. The directory gets a user busy
        /// from 11:00 to 12:00, a group of two members, and one member with no name. After that the
        /// Gmail settings, notify_share and auto_share are stored, and the account's own Google
        /// calendar gets an event from 09:00 to 10:00.
        /// </summary>
        static BrowserDataSource load(string x, bool autoShare = true)
        {
            string json = @"{ 'CurrentUser': { 'Name': 'Sam Share', 'Address': 'sam@corpX.example' },
  'Accounts': [ { 'UserName': 'Sam Share', 'SmtpAddress': 'sam@corpX.example' } ],
  'Directory': [ { 'Name': 'Dirk Dir', 'PrimarySmtpAddress': 'dirk@corpX.example', 'Calendar': [ { 'Start': 'DAYT11:00:00', 'End': 'DAYT12:00:00' } ] },
    { 'Name': 'Team X', 'PrimarySmtpAddress': 'team@corpX.example', 'Members': [ 'nameless@corpX.example', 'dirk@corpX.example' ] },
    { 'PrimarySmtpAddress': 'nameless@corpX.example' } ],
  'Folders': [ { 'Name': 'sam@corpX.example', 'Folders': [ { 'Name': 'Inbox' }, { 'Name': 'Sent Items' }, { 'Name': 'Drafts' },
    { 'Name': 'Calendar', 'DefaultItemType': 'olAppointmentItem' }, { 'Name': 'Contacts', 'DefaultItemType': 'olContactItem' } ] } ] }";
            Outlook.Application app = ds_app = Host.load(json.Replace("X", x).Replace("DAY", Day.ToString("yyyy-MM-dd")));
            GDataClientFactory.instance.reset();
            BrowserDataSource ds = new BrowserDataSource(app.Session, null, null);
            Assert.True(ds.setProperties("gmail=me" + x + "@gmail.example\ngmail_pass=pw\nnotify_share=true\nauto_share=" + autoShare));
            google("me" + x + "@gmail.example", "{'Password': 'pw', 'Events': [ { 'Times': [ { 'StartTime': 'DAYT09:00:00', 'EndTime': 'DAYT10:00:00' } ] } ] }");
            return ds;
        }

        static void google(string email, string json)
        {
            // Fills in DAY and writes the account file as double-quoted JSON.
            File.WriteAllText(Host.googleAccountFile(email), json.Replace("DAY", Day.ToString("yyyy-MM-dd")).Replace('\'', '"'));
        }

        /// <summary>
        /// Returns the role that the owner's Acl grants to scope, or null when there is no entry
        /// for it.
        /// </summary>
        static string acl(string owner, string scope)
        {
            JToken role = JObject.Parse(File.ReadAllText(Host.googleAccountFile(owner)))["Acl"][scope];
            return role == null ? null : (string)role;
        }

        /// <summary>
        /// Adds a contact whose first name is the address's local part. It then sets share_to
        /// directly with SQL, because the tests start contacts in states that are not the default.
        /// Going by the comments on the seeded rows, 1 is shared, -1 is to unshare and 2 is to
        /// share.
        /// </summary>
        static void contact(string email, string gmail, int shareTo)
        {
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                catalog.add(new Contact(0, email, gmail, email.Split('@')[0], "Nine"));
                using (SqliteCommand cmd = catalog.db.CreateCommand())
                {
                    cmd.CommandText = "UPDATE contact SET share_to=@s WHERE email=@e";
                    cmd.Parameters.AddWithValue("@s", shareTo);
                    cmd.Parameters.AddWithValue("@e", email);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Formats a day the way the page sends dates: UTC, RFC 1123.
        /// </summary>
        static string page(DateTime day)
        {
            return String.Format("{0:r}", day.ToUniversalTime());
        }

        [Fact]
        public void ServiceRegistersResolvesGmailAndSharesTheCalendar()
        {
            using (new Host.Server())
            {
                // The colleague registers with the server first, so a later pass can find the
                // colleague's Gmail address.
                RegisterReq colleague = new RegisterReq();
                colleague.addEmailPair("carl@corpa.example", "carla@gmail.example", "Carl", "Nine");
                Assert.NotNull(LorraNoClient.sendRequest(colleague));
                BrowserDataSource ds = load("a");
                Assert.True(ds.setProperties("gmail=MeA@Gmail.example"));   // typed with capitals
                contact("carl@corpa.example", "none", 0);
                contact("dana@othera.example", "none", 0);
                LorraNoSyncer syncer = new LorraNoSyncer();
                Host.pass(syncer);
                JObject me = (JObject)JObject.Parse(File.ReadAllText(Data + "registrations.json"))["sam@corpa.example"];
                // The Gmail address typed in capitals is registered in lower case, along with the
                // first and last name split from the account's display name.
                Assert.Equal(new[] { "mea@gmail.example", "Sam", "Share" }, new[] { (string)me["gmail"], (string)me["fname"], (string)me["lname"] });

                Assert.True(ds.shareCalendarWith("carl@corpa.example"));
                Assert.True(ds.shareCalendarWith("dana@othera.example"));
                OutlookStandIn.Item notice = Host.folder(ds_app, "Sent Items").Items[0];
                Assert.Contains("Sam Share is sharing", notice.Subject);
                Assert.StartsWith("Dear carl", notice.Body);
                // The second pass finds the registered colleague's Gmail address and grants that
                // address freebusy. The contact with no registration stays marked to share, since
                // it has no Gmail address.
                Host.pass(syncer);
                Contact carl = Contact.fromEmail("carl@corpa.example"), dana = Contact.fromEmail("dana@othera.example");
                Assert.Equal("carla@gmail.example", carl.gmail);
                Assert.Equal(Contact.ShareState.shared, carl.sharedTo);
                Assert.Equal("freebusy", acl("mea@gmail.example", "carla@gmail.example"));
                Assert.Equal("none", dana.gmail);
                Assert.Equal(Contact.ShareState.markedToShare, dana.sharedTo);
            }
        }

        [Fact]
        public void InvitationAndShareMailsGoToTheFirstAddress()
        {
            BrowserDataSource ds = load("e");
            contact("olaf@corpe.example", "none", 0);
            contact("quinn@corpe.example", "none", 0);
            // An invitation with several lines is addressed to the first address only.
            Assert.Contains("Dear stranger@corpe.example,", PageApiTests.shown(() => Assert.True(ds.createShareInvitation("stranger@corpe.example\nolaf@corpe.example"))));
            Assert.True(ds.shareCalendarWith("stranger@corpe.example"));
            Assert.True(ds.shareCalendarWith("olaf@corpe.example"));
            Assert.True(ds.shareCalendarWith("quinn@corpe.example\nolaf@corpe.example"));   // Olaf was told a moment ago, Quinn never
            // Sent Items holds exactly two notices: one from sharing with the single known
            // contact, and one for the first address of the two-line call. The shares that go to
            // the stranger and to the second address leave nothing here.
            Assert.Equal(new[] { "Dear olaf,", "Dear quinn," }, Host.folder(ds_app, "Sent Items").Items.Select(m => m.Body.Split('\r', '\n')[0]));
            Assert.NotEqual(0, Contact.fromEmail("quinn@corpe.example").lastNote);
        }

        [Fact]
        public void AclPassUnsharesAndSettlesShareStates()
        {
            BrowserDataSource ds = load("b");
            google("meb@gmail.example", "{'Password': 'pw', 'Acl': { 'carlb@gmail.example': 'freebusy', 'zoeb@gmail.example': 'read', 'newb@gmail.example': 'freebusy' } }");
            contact("carl@corpb.example", "carlb@gmail.example", 1);
            contact("zoeb@gmail.example", "none", 0);          // its own address is the ACL scope
            contact("gone@corpb.example", "goneb@gmail.example", 1);   // shared, but no ACL entry
            contact("drop@corpb.example", "dropb@gmail.example", -1);  // to unshare, no ACL entry
            contact("dana@corpb.example", "none", 2);          // to share, gmail unresolved
            // Unsharing only marks the contact. The ACL changes when the GAclSyncer pass runs
            // next.
            Assert.True(ds.unshareCalendarWith("carl@corpb.example"));

            Assert.True(new GAclSyncer().doSync());
            // After the pass, the unshared contact's ACL role is "none", and the contact with no
            // Gmail address got no ACL entry.
            Assert.Equal("none", acl("meb@gmail.example", "carlb@gmail.example"));
            Assert.Null(acl("meb@gmail.example", "danab@gmail.example"));
            Func<string, Contact.ShareState> state = e => Contact.fromEmail(e).sharedTo;
            Assert.Equal(Contact.ShareState.noShare, state("carl@corpb.example"));
            Assert.Equal(Contact.ShareState.shared, state("zoeb@gmail.example"));
            // An ACL entry that had no contact row leads to a contact in the shared state.
            // Contacts marked shared or to-unshare that have no ACL entry both end as noShare.
            Assert.Equal(Contact.ShareState.shared, state("newb@gmail.example"));
            Assert.Equal(Contact.ShareState.noShare, state("gone@corpb.example"));
            Assert.Equal(Contact.ShareState.noShare, state("drop@corpb.example"));
            Assert.Equal(Contact.ShareState.markedToShare, state("dana@corpb.example"));
        }

        [Fact]
        public void BusyFreePassCachesTimesTracksShareFromAndSharesBack()
        {
            load("c");
            google("carlc@gmail.example", "{'Password': 'x', 'Acl': { 'mec@gmail.example': 'freebusy' }, 'Events': [ { 'Times': [ { 'StartTime': 'DAYT14:00:00', 'EndTime': 'DAYT15:30:00' } ] } ] }");
            contact("carl@corpc.example", "carlc@gmail.example", 0);
            contact("eve@corpc.example", "evec@gmail.example", 0);
            // The flag is cleared so that the later assert proves the pass set it again after
            // finding a new share from the other user.
            StateControl.instance.syncAcls = false;
            GCalBusyFreeSyncer syncer = new GCalBusyFreeSyncer();

            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The pass runs under a Thai culture, whose calendar counts Buddhist years, and must
            // still place the times on the right day.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");   // Buddhist years
            try { Host.pass(syncer); } finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            // The 09:00–10:00 event covers half-hour slots 18 and 19 (9 × 2 = 18). The other
            // user's 14:00–15:30 covers slots 28, 29 and 30, which gives 7 << 28.
            Assert.Equal((1UL << 18) | (1UL << 19), GCalBusyFreeCache.instance.getBusyMap("mec@gmail.example", Day));
            Assert.Equal(7UL << 28, GCalBusyFreeCache.instance.getBusyMap("carlc@gmail.example", Day));
            Contact carl = Contact.fromEmail("carl@corpc.example");
            // That user's ACL grants this account freebusy, so the contact is recorded as sharing
            // from, and is marked for sharing back.
            Assert.Equal(Contact.ShareState.shared, carl.sharedFrom);
            Assert.Equal(Contact.ShareState.markedToShare, carl.sharedTo);
            Assert.True(StateControl.instance.syncAcls);
            Assert.Equal(Contact.ShareState.noShare, Contact.fromEmail("eve@corpc.example").sharedFrom);

            // Once the grant is revoked, the next pass sets sharedFrom back to noShare and that
            // user's cached map becomes empty.
            google("carlc@gmail.example", "{'Password': 'x', 'Acl': { 'mec@gmail.example': 'none' } }");
            Host.pass(syncer);
            Assert.Equal(Contact.ShareState.noShare, Contact.fromEmail("carl@corpc.example").sharedFrom);
            Assert.Equal(0UL, GCalBusyFreeCache.instance.getBusyMap("carlc@gmail.example", Day));
        }

        [Fact]
        public void DayBusyMapComesFromOutlookAndGoogle()
        {
            BrowserDataSource ds = load("d");
            When mine = new When();
            mine.StartTime = Day.AddHours(9);
            mine.EndTime = Day.AddHours(10);
            GCalBusyFreeCache.instance.saveTimes("med@gmail.example", new List<When> { mine });

            // The directory user's 11:00–12:00 gives slots 22 and 23. The current user's map comes
            // from the Google times cached just above (09:00–10:00, slots 18 and 19).
            Assert.Equal("" + (3UL << 22), ds.getDayEventBitMap("dirk@corpd.example", "none", page(Day)));
            Assert.Equal("" + (3UL << 18), ds.getDayEventBitMap("current@current", "none", page(Day)));
            Assert.Equal("0", ds.getDayEventBitMap("dirk@corpd.example", "none", page(DateTime.Today.AddDays(-1))));
            // The group's map comes from its members. The member without a name cannot be resolved
            // and adds nothing.
            Assert.Equal("" + (3UL << 22), ds.getDayEventBitMap("team@corpd.example", "none", page(Day)));   // one member unresolvable

            // A cached chart starting today is read 48 characters (one day) further for tomorrow.
            char[] chart = new string('0', 1440).ToCharArray();
            // 1440 characters hold 30 days of 48 half-hour slots. Index 48+5 is tomorrow's slot 5
            // (02:30) and 48+47 is tomorrow's slot 47 (23:30), so the map for tomorrow has bits 5
            // and 47 set.
            chart[48 + 5] = chart[48 + 47] = '1';
            BusyMapCache.instance().addBusyMapEntry("nobody@corpd.example", new BusyMap(DateTime.Today, new string(chart)));
            Assert.Equal((1UL << 5) | (1UL << 47), new OLBusyMapFetcher(AccountManager.instance.session, "nobody@corpd.example", DateTime.Today.AddDays(1)).getDayBusyMap());
        }
    }
}
