/*
 * Static helpers for the installer and the add-in: a MoveFileEx wrapper, file and URL reads that
 * give null on any failure, registry probes for the VSTO runtime and the Outlook version, an email
 * check, and an empty shutdown file in the user data folder. The file helpers build their paths
 * from Settings.getInboxDataDir.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LorraNo.Helpers
{
    public class Utils
    {
        /// <summary>
        /// These are the Win32 MOVEFILE_ values and combine bitwise, e.g. REPLACE_EXISTING |
        /// COPY_ALLOWED is 3.
        /// </summary>
        [Flags]
        public enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 1,
            MOVEFILE_COPY_ALLOWED = 2,
            MOVEFILE_DELAY_UNTIL_REBOOT = 4,
            MOVEFILE_WRITE_THROUGH = 8
        }

        /// <summary>
        /// With CharSet.Unicode, the entry point MoveFileEx binds to kernel32's MoveFileExW.
        /// SetLastError lets a caller read the Win32 error after a false result.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "MoveFileEx")]
        private static extern bool MoveFileExW(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>kernel32's MoveFileEx; false where the platform has no kernel32.</summary>
        public static bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags)
        {
            // The catch turns load failures, such as no kernel32, into false. A false from the
            // native call itself also means the move failed.
            try
            {
                return MoveFileExW(lpExistingFileName, lpNewFileName, dwFlags);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The file's text, null when it is missing or unreadable.</summary>
        public static string readTextFromFile(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string userDataPath()
        {
            // TrimEnd strips every trailing backslash, so shutdownFile adds exactly one:
            // "C:\data\" becomes "C:\data" and then "C:\data\shutdown".
            return Settings.getInboxDataDir().TrimEnd('\\');
        }

        public static bool isVstoRuntimeInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VSTO Runtime Setup\\v4R"))
            {
                // A missing key, or a missing Install value (null gives ""), means not installed.
                // Both a DWORD 1 and the string "1" pass, because the value is turned into text
                // first.
                return key != null && "1".Equals("" + key.GetValue("Install"));
            }
        }

        private static string outlookVersion()
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("Outlook.Application\\CurVer"))
            {
                // This reads the default value of CurVer, e.g. "Outlook.Application.14". The
                // checks below compare it ordinally and case-sensitively, and null matches
                // neither.
                return key == null ? null : key.GetValue("") as string;
            }
        }

        public static bool isOutlook07()
        {
            return "Outlook.Application.12".Equals(outlookVersion());
        }

        public static bool isOutlook10()
        {
            return "Outlook.Application.14".Equals(outlookVersion());
        }

        public static RegistryKey openCreateKey(RegistryKey root, string subKey)
        {
            // The key is opened writable and created if it is missing. The caller owns the
            // returned key and must dispose it.
            return root.OpenSubKey(subKey, true) ?? root.CreateSubKey(subKey);
        }

        public static bool registrySubkeyExists(RegistryKey root, string subKey)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        private static string shutdownFile()
        {
            return userDataPath() + "\\shutdown";
        }

        public static void shutdownServer()
        {
            // Only the file's existence carries meaning. WriteAllText replaces an existing file,
            // and it throws if the data folder is missing.
            File.WriteAllText(shutdownFile(), "");
        }

        public static void removeShutdownFile()
        {
            File.Delete(shutdownFile());
        }

        public static bool isValidEmail(string s)
        {
            return !String.IsNullOrEmpty(s) && Regex.IsMatch(s, "^[^@\\s]+@[^@\\s]+\\.[^@\\s.]+$");
        }

        public static string readTextFromUrl(string url)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // Any failure gives null, including an HTTP error status, a timeout or a bad
                    // URL.
                    return wc.DownloadString(url);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
