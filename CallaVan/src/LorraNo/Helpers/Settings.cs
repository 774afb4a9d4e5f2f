/*
 * Reads the local server's connection file, .port in the data folder under local application data,
 * and builds localhost URLs from it. readServerInfo polls for the file, parses it into a port and
 * token and schedules it for deletion at reboot. httpToken and httpRoot each call it afresh, so
 * every request rereads the file and may wait for it; without it callers get port 19999 and an
 * empty token.
 */
using System;
using System.IO;
using System.Threading;

namespace LorraNo.Helpers
{
    public class ServerInfo
    {
        public string port;
        public string token;

        /// <summary>
        /// Each part is trimmed, so "19999\r\nabc" gives port 19999 and token abc. Split returns at
        /// least one element, so any non-null input sets port, while single-line text leaves token
        /// null.
        /// </summary>
        public static ServerInfo fromString(string sstr)
        {
            string[] items = sstr.Split(new char[]{'\n'});
            ServerInfo info = new ServerInfo();
            if (items.Length >= 1)
            {
                info.port = items[0].Trim();
            }
            if (items.Length >= 2)
            {
                info.token = items[1].Trim();
            }
            return info;
        }
    }

    public class Settings
    {
        /// <summary>
        /// Deleting a file that does not exist raises no error; any other failure is logged instead
        /// of thrown.
        /// </summary>
        public static void removeServerInfo()
        {
            string localDir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            localDir = localDir + "\\" + Brand.getDataFolder() + "\\.port";
            
            FileInfo fi = new FileInfo(localDir);
                Log.info("removeServerInfo:" + localDir);
            try
            {
                fi.Delete();
            }
            catch (Exception ex)
            {
                Log.info("Failed to remove:" + localDir + " " + ex.Message);
            }
        }

        /**
         * the server info is saved in a file in local app data
         * the info contains port number and a token
         * port number is in the first line
         * the token in the second line
         * once read, the file is scheduled for removal at the next reboot
         */

        public static ServerInfo readServerInfo()
        {
            string localDir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            localDir = localDir + "\\" + Brand.getDataFolder() + "\\.port";
            
            /**
             * the server info file may be not created yet
             */
            for (int i = 0; i < 10; i++)
            {
                // Up to 10 attempts one second apart, so a missing file blocks the caller about 10
                // seconds before null is returned.
                string sstr = Utils.readTextFromFile(localDir);

                if (sstr != null)
                {
                    ServerInfo info = ServerInfo.fromString(sstr);
                    Utils.MoveFileEx(localDir, null, Utils.MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                    return info;
                }

                Thread.Sleep(1000);
            }

            return null;
        }
        /// <summary>
        /// A one-line file yields a null token; no file yields an empty string.
        /// </summary>
        public static string httpToken()
        {
            ServerInfo info = readServerInfo();
            if (info != null && info.port != null)
            {
                return info.token;
            }
            return "";
        }
        public static string httpRoot()
        {
            ServerInfo info = readServerInfo();
            if (info != null && info.port != null)
            {
                return "http://localhost:" + info.port + "/";
            }

            return "http://localhost:19999/";
        }

        public static string mainUrl()
        {
            return httpRoot() + "LorraNo.html";
        }

        public static string scheduleFormUrl()
        {
            return httpRoot() + "Schedule.html";
        }
        /// <summary>
        /// Creates the folder if needed and returns it with a trailing backslash so callers can
        /// append file names.
        /// </summary>
        public static string getLogDir()
        {
            string localDir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            localDir = localDir + "\\" + Brand.getDataFolder() + "\\logs\\";
            DirectoryInfo di = new DirectoryInfo(localDir);
            if (!di.Exists)
            {
                di.Create();
            }
            return localDir;
        }

        public static string getInboxDataDir()
        {
            string localDir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            localDir = localDir + "\\" + Brand.getDataFolder() + "\\";
            DirectoryInfo di = new DirectoryInfo(localDir);
            if (!di.Exists)
            {
                di.Create();

            }
            return localDir;
        }
    }
}
