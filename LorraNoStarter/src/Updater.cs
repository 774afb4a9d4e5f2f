/*
 * Checks at most once a day whether a newer build is published and, if the user agrees, downloads
 * and runs its MSI. doUpdate drives the order: the timestamp test, readDownloadInfo, the prompt,
 * downloadMsi with an MD5 check, then updateMsi. The timestamp file is rewritten only after the
 * installer process has run.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using LorraNo.Helpers;

namespace LorraNo.Starter
{
    /// <summary>
    /// One parsed record of the published info: build number, installer URL, size and MD5 as hex
    /// text.
    /// </summary>
    public class DownloadInfo
    {
        public int buildNumber;
        public String downloadUrl;
        public long size;
        public String md5;
    }
    public class Updater
    {
        public const String versionUrl = "https://updates.example/download_info.txt";
        private String installDir;

        public Updater(String installDir)
        {
            this.installDir = installDir;
        }

        private bool promptUser()
        {
            UpdatePrompt prompt = new UpdatePrompt();
            prompt.ShowDialog();
            return prompt.yesClicked();
        }

        public void doUpdate()
        {
            if (!isUpdateTime()) return;

            int localBuildNumber = Helpers.Version.buildNumber;
            DownloadInfo dinfo = readDownloadInfo();
            // A missing record or a build not newer than the running one ends the check, for
            // example remote 120 against local 120.
            if (null == dinfo || dinfo.buildNumber <= localBuildNumber)
            {
                Log.error("Failed to read donwload information: local builder number=" +localBuildNumber);
                return;
            }
            // Declining leaves the timestamp unchanged, so the user is asked again on the next
            // run.
            if (!promptUser()) return;

            String msi = downloadMsi(dinfo);
            if (msi.Length == 0) return;

            if (updateMsi(msi))
            {
                writeUpdateTimeStamp();
            }
        }

        /// <summary>
        /// True when more than 86400 seconds passed since the stored time; with no timestamp file
        /// the stored time is 0. Example: last 1000 and now 87401 give 86401, which is due.
        /// </summary>
        private bool isUpdateTime()
        {
            long last = readUpdateTimeStamp();
            long now = TimeConverter.dateTimeToSecond(DateTime.Now);
            if (now - last > 24 * 3600) return true;
            return false;
        }

        private void writeUpdateTimeStamp()
        {
           // The old file is deleted first, so the stream holds only the new seconds value on one
           // line.
           String lastPath = Settings.getInboxDataDir() + "lastUpdate";
            System.IO.FileInfo fi = new System.IO.FileInfo(lastPath);
            if (fi.Exists)
            {
                fi.Delete();
            }
            try
            {
                System.IO.FileStream fs = fi.Open(System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
                System.IO.StreamWriter sw = new System.IO.StreamWriter(fs);
                long now = TimeConverter.dateTimeToSecond(DateTime.Now);
                sw.WriteLine(""+now);
                sw.Close();
            }
            catch (System.Exception ex)
            {

                Log.error("writeUpdateTimeStamp:" + ex.Message);
            }
        }

        private long readUpdateTimeStamp()
        {
            String lastPath = Settings.getInboxDataDir() + "lastUpdate";
            String line = Utils.readTextFromFile(lastPath);
            if (null == line) return 0;

            return Int64.Parse(line);
        }

        /// <summary>
        /// Stops the server through Utils before starting the MSI and waits for the installer to
        /// exit; any exception makes the result false.
        /// </summary>
        private bool updateMsi(String msiPath)
        {
            FileInfo msiFile = new FileInfo(msiPath);
            if (!msiFile.Exists) return false;
            try
            {
                Utils.shutdownServer();
                System.Diagnostics.Process msiProcess = System.Diagnostics.Process.Start(msiPath);
                msiProcess.WaitForExit();
                return true;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        private String downloadMsi(DownloadInfo dinfo)
        {
            String tmp = Settings.getInboxDataDir() + "LorraNoSetup.msi";
            FileInfo tmpFi = new FileInfo(tmp);
            if (tmpFi.Exists)
            {
                tmpFi.Delete();
            }

            try
            {
                Downloader d = new Downloader(dinfo.downloadUrl);
                // Downloading to a .tmp name and renaming only after the hash matches keeps an
                // unverified file from taking the final name.
                String tmpFile = tmp + ".tmp";
                if (d.downloadToPath(tmpFile))
                {
                    FileInfo fi = new FileInfo(tmpFile);
                    if (!matchesMd5(tmpFile, dinfo.md5))
                    {
                        Log.error("downloadMsi: md5 mismatch for " + dinfo.downloadUrl);
                        fi.Delete();
                        return "";
                    }
                    fi.MoveTo(tmp);
                    return tmp;
                }
            }
            catch (System.Exception)
            {
            }

            return "";
        }

        private static bool matchesMd5(String path, String expected)
        {
            // A missing or empty expected hash counts as a mismatch, so such a record is rejected.
            if (String.IsNullOrEmpty(expected)) return false;
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // The digest becomes uppercase hex without dashes and is compared ignoring case
                // with the trimmed expected value.
                String actual = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
                return String.Equals(actual, expected.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }


        /// <summary>
        /// A trimmed URL from updateUrl.txt in the inbox data directory takes precedence over the
        /// built-in constant.
        /// </summary>
        private String getVersionUrl()
        {
           String updateUrlPath = Settings.getInboxDataDir() + "updateUrl.txt";
           String versionUrl = Utils.readTextFromFile(updateUrlPath);
           if (null != versionUrl)
           {
               return versionUrl.Trim();
           }

            return Updater.versionUrl;
        }
        public DownloadInfo readDownloadInfo()
        {
            String versionUrl = getVersionUrl();

            Downloader d = new Downloader(versionUrl);

            try
            {
                String str = d.readAsString();
                // Expected lines are build number, URL, size and MD5; further lines are ignored,
                // and the number parsers accept surrounding whitespace, so CRLF endings still
                // parse.
                String[] divided = str.Split('\n');
                if (divided.Length < 4)
                {
                    Log.error("Incorrect download information:" + divided.Length);
                    Log.error("Incorrect download information:" + str);
                    return null;
                }
                DownloadInfo ret = new DownloadInfo();
                ret.buildNumber = Int32.Parse(divided[0]);
                ret.downloadUrl = divided[1].Trim();
                ret.size = Int64.Parse(divided[2]);
                ret.md5 = divided[3].Trim();

                return ret;
            }
            catch (System.Exception ex)
            {
                // Network, parse and format errors all yield null, which doUpdate treats like no
                // newer build.
                Log.error("readDownloadInfo:" + ex.Message);
            }

            return null;
        }
    }
}
