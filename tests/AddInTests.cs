using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Google.GData.Extensions;
using LorraNo.Catalog;
using LorraNo.Common;
using LorraNo.GData;
using Outlook = Microsoft.Office.Interop.Outlook;
using Xunit;

namespace LorraNo.Tests
{
    /// <summary>
    /// Loads a mailbox into the Outlook stand-in and hands its session to the add-in's singletons,
    /// as ThisAddIn does.
    /// </summary>
    static class Host
    {
        internal static Outlook.Application load(string json)
        {
            // Mailbox.load reads from a path, so the JSON goes through a temporary file first.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json);
            Outlook.Application app = OutlookStandIn.Mailbox.load(path);
            // The stop flag and both sessions sit on singletons that outlive a test, so each load
            // resets them; without this the syncers would keep the previous mailbox's session.
            StateControl.instance.stop = false;
            AccountManager.instance.session = app.Session;
            LorraNo.Shared.MasterSyncer.instance.session = app.Session;
            return app;
        }

        /// <summary>
        /// An account file of the Google stand-in, in the folder it reads (GOOGLE_STANDIN_DIR or
        /// its default).
        /// </summary>
        internal static string googleAccountFile(string email)
        {
            // An unset or empty variable falls back to the default folder under local application
            // data.
            string dir = Environment.GetEnvironmentVariable("GOOGLE_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoogleStandIn");
            }
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, email + ".json");
        }

        /// <summary>
        /// One pass of a syncer (its protected doSync), without DataSyncer's start delay; true when
        /// the pass counts as done.
        /// </summary>
        internal static bool pass(object syncer)
        {
            // doSync is looked up as a non-public instance method with no parameters, and its
            // result is cast to bool; an exception thrown inside it reaches the caller wrapped in
            // a TargetInvocationException.
            return (bool)syncer.GetType().GetMethod("doSync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(syncer, null);
        }

        internal static OutlookStandIn.Fold folder(Outlook.Application app, string name)
        {
            // Folders[0] is the mailbox's top folder, so the name is searched only one level below
            // it; First throws when no subfolder has that name.
            return ((OutlookStandIn.Mailbox)app.Session).Folders[0].Folders.First(f => f.Name == name);
        }

        /// <summary>
        /// Runs bin/LorraNoServer.exe, as the page's host finds it running, until disposed.
        /// </summary>
        internal sealed class Server : IDisposable
        {
            readonly System.Diagnostics.Process process;
            internal readonly string token;

            internal Server()
            {
                string port = Helpers.Utils.userDataPath() + "\\.port";
                // Deleting the old port file makes the wait below see only what the new server
                // writes.
                File.Delete(port);
                Helpers.Utils.removeShutdownFile();
                process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(typeof(LorraNo.Shared.BrowserDataSource).Assembly.Location), "LorraNoServer.exe") + "\"") { UseShellExecute = false });
                // Polls every 100 ms, at most 100 times (about 10 seconds), until the port file
                // holds a newline; a null read counts as empty text.
                for (int i = 0; i < 100 && (Helpers.Utils.readTextFromFile(port) ?? "").IndexOf('\n') < 0; i++) System.Threading.Thread.Sleep(100);
                // The token is the port file's second line; with no newline written, the index
                // throws here.
                token = File.ReadAllText(port).Split('\n')[1];
            }

            public void Dispose()
            {
                // Asks the server to shut down, then waits up to 10 seconds for the process to
                // exit.
                Helpers.Utils.shutdownServer();
                process.WaitForExit(10000);
            }
        }

        /// <summary>
        /// Bob's and Robert's first addresses differ only in case and Eve's has capitals, which the
        /// import test's lowercase query depends on.
        /// </summary>
        internal const string Mailbox = @"{
  'CurrentUser': { 'Name': 'Ann Lee', 'Address': 'ann@corp.example' },
  'Accounts': [ { 'UserName': 'Ann Lee', 'SmtpAddress': 'ann@corp.example' } ],
  'Folders': [ { 'Name': 'ann@corp.example', 'Folders': [
    { 'Name': 'Inbox' }, { 'Name': 'Sent Items' }, { 'Name': 'Deleted Items' }, { 'Name': 'Drafts' },
    { 'Name': 'Calendar', 'DefaultItemType': 'olAppointmentItem' }, { 'Name': 'Tasks', 'DefaultItemType': 'olTaskItem' },
    { 'Name': 'Contacts', 'DefaultItemType': 'olContactItem', 'Items': [
      { 'Kind': 'Contact', 'FirstName': 'Bob', 'LastName': 'Ray', 'Email1Address': 'bob@corp.example' },
      { 'Kind': 'Contact', 'FirstName': 'Eve', 'LastName': 'Stone', 'Email1Address': 'Eve@Partner.example' },
      { 'Kind': 'Contact', 'FirstName': 'Robert', 'LastName': 'Ray', 'Email1Address': 'BOB@CORP.EXAMPLE', 'Email2Address': 'robert@ray.example' } ] } ] } ]
}";
    }

    [Collection("host")]
    public class AddInTests
    {
        [Fact]
        public void StartSeedsPropertiesAndImportsContacts()
        {
            Outlook.Application app = Host.load(Host.Mailbox);
            OLPlugin.ThisAddIn addIn = new OLPlugin.ThisAddIn(app, new Microsoft.Office.Tools.CustomTaskPaneCollection());
            // Startup must run before the seeded properties below can be read.
            addIn.ThisAddIn_Startup(addIn, EventArgs.Empty);
            // current_user comes from the mailbox's CurrentUser address.
            Assert.Equal("ann@corp.example", Property.getStringProperty("current_user"));
            Assert.Equal(Helpers.Version.buildNumber, Property.getLongProperty("version"));
            Assert.Equal("true", Property.getStringProperty("auto_share"));
            // Shutdown comes only after 17 seconds, leaving time for work begun at startup to
            // import the contacts.
            Thread.Sleep(17000);
            addIn.ThisAddIn_Shutdown(addIn, EventArgs.Empty);

            ContactFetcher fetcher = new ContactFetcher();
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                // The addresses are listed in lowercase and include Robert's Email2Address, so
                // three rows match only if mixed-case addresses are found in lowercase and second
                // addresses are imported.
                catalog.fetch(fetcher, Contact.SQL_GET_CONTACT + " WHERE email in ('bob@corp.example', 'eve@partner.example', 'robert@ray.example')");
            }
            Assert.Equal(3, fetcher.count());
            // Bob and Robert both have the last name "Ray".
            Assert.Equal("Ray", ((Contact)fetcher.getCalObject(0)).lname);

            // The replacement strips "'Name': 'Contacts', " from the JSON, leaving a contact
            // folder with no name, and the syncer pass over it must report failure.
            Outlook.Application unreadable = Host.load(Host.Mailbox.Replace("{ 'Name': 'Contacts', ", "{ "));
            Assert.False(Host.pass(new LorraNo.Shared.Ol2DBSyncer(unreadable.Session)), "a contact folder that cannot be read fails the pass");
        }

        [Fact]
        public void CatalogIsLockedUntilDisposed()
        {
            // Records which catalog user got in first, under a lock because two threads add to it.
            List<string> order = new List<string>();
            Thread other;
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                other = new Thread(() =>
                {
                    using (DBCatalog second = CatalogFactory.catalog())
                    {
                        lock (order) order.Add("second");
                    }
                });
                other.Start();
                // 300 ms lets the other thread start and block on opening the catalog while this
                // one holds it.
                Thread.Sleep(300);
                lock (order) order.Add("first");
                catalog.execSimple("insert into properties (key,value) values('lock_test', 'x')");
            }
            other.Join();
            // "second" follows "first" only if the second catalog() call waited until the first
            // catalog was disposed.
            Assert.Equal(new[] { "first", "second" }, order);
            Assert.Equal("x", Property.getStringProperty("lock_test"));
        }

        [Fact]
        public void CommitWaitsWhileAnotherConnectionReads()
        {
            // Opening and disposing a catalog creates the database file that the raw connection
            // below opens.
            CatalogFactory.catalog().Dispose();   // the file exists
            Community.CsharpSqlite.SQLiteClient.SqliteConnection reader = new Community.CsharpSqlite.SQLiteClient.SqliteConnection();
            reader.ConnectionString = "Version=3,uri=file:" + new DBRootLocator().getRootDir() + new CatalogKey("catalog").toRelativePath();
            reader.Open();
            Action<string> exec = sql => { using (var c = reader.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); } };
            exec("BEGIN");
            // BEGIN followed by a SELECT leaves this connection holding a read lock until the
            // COMMIT.
            exec("SELECT count(*) FROM properties");   // holds a read lock until COMMIT
            // After 150 ms the other thread commits and releases the read lock.
            Thread done = new Thread(() => { Thread.Sleep(150); exec("COMMIT"); });
            done.Start();
            // Ticks make the value differ from any earlier run, so a stale row cannot satisfy the
            // check.
            string value = "" + DateTime.Now.Ticks;
            using (DBCatalog catalog = CatalogFactory.catalog())
            using (var c = catalog.db.CreateCommand())
            {
                c.CommandText = "insert or replace into properties (key,value) values('commit_test', @value)";
                c.Parameters.AddWithValue("@value", value);
                // This write must wait out the read lock rather than fail.
                c.ExecuteNonQuery();
            }
            done.Join();
            using (var c = reader.CreateCommand())
            {
                c.CommandText = "SELECT value FROM properties WHERE key='commit_test'";
                using (var r = c.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(value, r.GetString(0));
                }
            }
            reader.Close();
        }

        [Fact]
        public void BusyMapSetsOneBitPerBusyHalfHour()
        {
            DateTime day = new DateTime(2031, 3, 4);
            When morning = new When();
            morning.StartTime = day.AddHours(9);
            morning.EndTime = day.AddHours(10).AddMinutes(15);
            When lastSlot = new When();
            lastSlot.StartTime = day.AddHours(23).AddMinutes(45);
            lastSlot.EndTime = day.AddDays(1).AddHours(1);
            // Saved under a mixed-case address and read back below in lowercase.
            GCalBusyFreeCache.instance.saveTimes("Zoe@Gmail.example", new List<When> { morning, lastSlot });

            // Each bit is one half hour from midnight: 9:00 to 10:15 sets slots 18 (9:00), 19
            // (9:30) and 20 (10:00, partly busy), and 23:45 sets slot 47.
            Assert.Equal((1UL << 18) | (1UL << 19) | (1UL << 20) | (1UL << 47), GCalBusyFreeCache.instance.getBusyMap("zoe@gmail.example", day));
            // The busy time after midnight, up to 1:00, sets the next day's slots 0 and 1.
            Assert.Equal(1UL | 2UL, GCalBusyFreeCache.instance.getBusyMap("zoe@gmail.example", day.AddDays(1)));
            GCalBusyFreeCache.instance.removeTimes("zoe@gmail.example");
            Assert.Equal(0UL, GCalBusyFreeCache.instance.getBusyMap("zoe@gmail.example", day));
        }
    }
}
