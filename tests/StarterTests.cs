/*
 * Integration tests that start the installer host and Starter executables under mono as child
 * processes, then inspect the files of Mono's file-backed registry and the user data folder to see
 * the effects. The indexer's .port file in the data folder is the shared signal: tests wait for it
 * to appear after a start and to vanish after a shutdown. Updater is also tested in-process
 * against a local HttpListener, and TimeConverter is checked with round trips. The constructor
 * runs before each test and gives the registry the keys that Windows would already have.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using LorraNo.Helpers;
using LorraNo.Starter;
using Microsoft.Win32;
using Xunit;

namespace LorraNo.Tests
{
    /// <summary>
    /// Every test here changes the same registry files and data folder, so xUnit's named collection
    /// keeps them from running in parallel.
    /// </summary>
    [Collection("host")]
    public class StarterTests
    {
        /// <summary>
        /// The trailing slash lets file names be appended directly, as in Bin + "CallaVan.dll".
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(Utils).Assembly.Location) + "/";
        static readonly string Data = Utils.userDataPath() + "/";
        /// <summary>
        /// Mono keeps the CurrentUser hive under HOME as folders, one per key, each holding its
        /// values in values.xml.
        /// </summary>
        static readonly string Addin = Environment.GetEnvironmentVariable("HOME") + "/.mono/registry/CurrentUser/software/microsoft/office/outlook/";

        internal static int run(string exe, params string[] args)
        {
            // Only the executable path is quoted; the arguments are joined with single spaces
            // exactly as given.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Bin + exe + "\" " + String.Join(" ", args));
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                // A child that is still running after 60 seconds fails the test rather than
                // hanging it.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        internal static void setRegistry(RegistryKey root, string key, string name, object value)
        {
            using (RegistryKey k = root.CreateSubKey(key))
            {
                k.SetValue(name, value);
            }
        }

        /// <summary>
        /// A missing file and an empty one both yield "", so a test can assert removal with one
        /// comparison.
        /// </summary>
        static string addinValues()
        {
            string f = Addin + "addins/lorrano10/values.xml";
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        /// <summary>
        /// Polls at most 100 times with 100 ms sleeps, about 10 seconds, then checks once more so
        /// the final state decides the result.
        /// </summary>
        static bool waitFor(Func<bool> cond)
        {
            for (int i = 0; i < 100 && !cond(); i++)
            {
                Thread.Sleep(100);
            }
            return cond();
        }

        public StarterTests()
        {
            // Windows always has the Run key; a new Mono registry does not.
            Registry.CurrentUser.CreateSubKey(CallaVan.RegistryIniter.AUTO_RUN_KEY).Dispose();
            // The empty value name sets the key's default value.
            setRegistry(Registry.ClassesRoot, "Outlook.Application\\CurVer", "", "Outlook.Application.14");
        }

        [Fact]
        public void InstallRegistersAddinAndUninstallRemovesIt()
        {
            Assert.Equal(0, run("InstallHost.exe", "/InstallLoc=" + Bin, Bin + "CallaVan.dll"));
            // Quotes show up as &quot; because values.xml stores the value XML-escaped.
            Assert.Contains("file:///" + Bin + "LorraNo10.vsto|vstolocal", addinValues());
            Assert.Contains("Starter.exe&quot; /start", File.ReadAllText(Environment.GetEnvironmentVariable("HOME") + "/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml"));
            Assert.True(waitFor(() => File.Exists(Data + ".port")), "the indexer starts");

            // The same call with /u uninstalls; the add-in key's values must be gone and the
            // indexer must stop.
            Assert.Equal(0, run("InstallHost.exe", "/u", "/InstallLoc=" + Bin, Bin + "CallaVan.dll"));
            Assert.Equal("", addinValues());
            Assert.True(waitFor(() => !File.Exists(Data + ".port")), "the indexer is told to quit");
        }

        [Fact]
        public void StarterCleanResetAndStart()
        {
            Assert.Equal(0, run("InstallHost.exe", "/InstallLoc=" + Bin, Bin + "CallaVan.dll"));
            // Stops the indexer and clears its shutdown marker first, so the later /start begins
            // from a stopped server.
            Utils.shutdownServer();
            Assert.True(waitFor(() => !File.Exists(Data + ".port")));
            Utils.removeShutdownFile();
            File.Delete(Addin + "formregions/ipm.appointment/values.xml");

            // Neither an unknown switch nor no switch recreates the deleted form region; only
            // /reset does.
            Assert.Equal(0, run("Starter.exe", "/unknown"));
            Assert.Equal(0, run("Starter.exe"));
            Assert.False(File.Exists(Addin + "formregions/ipm.appointment/values.xml"));
            Assert.Equal(0, run("Starter.exe", "/reset"));
            Assert.Contains("LorraNo10.EventFormRegion", File.ReadAllText(Addin + "formregions/ipm.appointment/values.xml"));

            // Deleting updater.exe shows that /start puts the update files back in place.
            File.Delete(Data + "updates/updater.exe");
            Assert.Equal(0, run("Starter.exe", "/start"));
            Assert.True(waitFor(() => File.Exists(Data + ".port")), "the indexer starts");
            Assert.True(File.Exists(Data + "updates/updater.exe"));
            Assert.True(File.Exists(Data + "updates/CallaVan.dll"));
            Utils.shutdownServer();

            // After /clean, a later /reset does not bring the add-in values back.
            Assert.Equal(0, run("Starter.exe", "/clean"));
            Assert.Equal("", addinValues());
            Assert.Equal(0, run("Starter.exe", "/reset"));
            Assert.Equal("", addinValues());
        }

        [Fact]
        public void WaitDialogClosesOnceTheRuntimeIsThere()
        {
            // Marks the runtime as installed, so /r has to exit in under 30 seconds.
            setRegistry(Registry.LocalMachine, "SOFTWARE\\Microsoft\\VSTO Runtime Setup\\v4R", "Install", 1);
            Stopwatch sw = Stopwatch.StartNew();
            Assert.Equal(0, run("Starter.exe", "/r"));
            Assert.True(sw.Elapsed.TotalSeconds < 30);
        }

        [Fact]
        public void UpdaterReadsDownloadInfoAndChecksMd5()
        {
            Assert.StartsWith("https://", Updater.versionUrl);   // the built-in info, and with it the MD5, comes over TLS
            byte[] msi = new byte[] { 1, 2, 3, 4 };
            // Uppercase hex without dashes; the lowercase copy used below checks that the
            // comparison ignores case.
            string md5 = BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(msi)).Replace("-", "");
            // Random.Next excludes its upper bound, so the port falls in 20000–29999.
            string port = "" + new Random().Next(20000, 30000);
            string info = "";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The handler reads info when each request arrives, so changing info later changes the
            // reply; closing the listener makes GetContext throw and ends the loop.
            Thread server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        byte[] body = ctx.Request.Url.AbsolutePath.EndsWith(".msi") ? msi : System.Text.Encoding.UTF8.GetBytes(info);
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            });
            // A background thread does not keep the test process alive.
            server.IsBackground = true;
            server.Start();
            try
            {
                // Written before the Updater is built so that it fetches download info from the
                // local listener.
                File.WriteAllText(Data + "updateUrl.txt", "http://127.0.0.1:" + port + "/download_info.txt\n");
                Updater updater = new Updater(Bin);
                // Only three lines, with no MD5, so readDownloadInfo returns null.
                info = "7\nhttp://127.0.0.1:" + port + "/setup.msi\n4";
                Assert.Null(updater.readDownloadInfo());
                // Lines are build number, URL, size and MD5.
                info = "200\nhttp://127.0.0.1:" + port + "/setup.msi\n4\n" + md5.ToLower() + "\n";
                DownloadInfo dinfo = updater.readDownloadInfo();
                Assert.Equal(200, dinfo.buildNumber);
                Assert.Equal(4, dinfo.size);

                // downloadMsi is private, so it is reached through reflection; it returns the
                // saved file's path.
                MethodInfo download = typeof(Updater).GetMethod("downloadMsi", BindingFlags.NonPublic | BindingFlags.Instance);
                string path = (string)download.Invoke(updater, new object[] { dinfo });
                Assert.Equal(msi, File.ReadAllBytes(path));
                // Breaking the first two hex digits makes the download return "" and delete the
                // file it wrote.
                dinfo.md5 = "00" + md5.Substring(2);
                Assert.Equal("", download.Invoke(updater, new object[] { dinfo }));
                Assert.False(File.Exists(path));

                // No newer build: /u returns without a prompt and stamps nothing.
                info = "" + Helpers.Version.buildNumber + "\nhttp://127.0.0.1:" + port + "/setup.msi\n4\n" + md5 + "\n";
                Assert.Equal(0, run("Starter.exe", "/u"));
                Assert.False(File.Exists(Data + "lastUpdate"));
            }
            finally
            {
                File.Delete(Data + "updateUrl.txt");
                listener.Close();
            }
        }

        [Fact]
        public void TimeConverterRoundTrips()
        {
            DateTime local = new DateTime(2024, 5, 3, 14, 30, 0, DateTimeKind.Local);
            Assert.Equal(local, TimeConverter.dateTimeFromSecond(TimeConverter.dateTimeToSecond(local)).ToLocalTime());
            // January 1, 1970 maps to 0 seconds.
            Assert.Equal(0, TimeConverter.dateTimeToSecondUTC(new DateTime(1970, 1, 1)));
            // The absolute string is the seconds value times 1000.
            Assert.Equal("" + TimeConverter.dateTimeToSecond(local) * 1000, TimeConverter.dateTimeToAbsoluteString(local));
            // The "r" format is RFC 1123 and is produced from the UTC time.
            Assert.Equal(local, TimeConverter.parseMsgDateTime(String.Format("{0:r}", local.ToUniversalTime())));
            // The archive path is year, month and day joined by backslashes.
            Assert.Equal("2024\\05\\03", TimeConverter.dateTimeToRelArchivePath(local));
        }
    }
}
