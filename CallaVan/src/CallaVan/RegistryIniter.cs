/*
 * Registers and removes an Outlook add-in and a logon Run entry under the current user's registry,
 * and starts the server executable from the install folder. setRegistry and unsetRegistry ask
 * Utils which Outlook is present, handle the matching 07 or 10 add-in keys, then handle the Run
 * entry. The static resetRegistry rebuilds the install path from an existing add-in Manifest value
 * and replays setRegistry. Instance steps append file names directly to installPath and log
 * progress and caught exceptions to install.log in that folder.
 */
using System;

using System.IO;
using Microsoft.Win32;
using CallaVan;
using LorraNo.Helpers;

namespace CallaVan
{
    public class RegistryIniter
    {
        public const string AUTO_RUN_KEY = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Install folder with a trailing backslash, because file names are appended with no
        /// separator: "C:\P\" yields "C:\P\Starter.exe".
        /// </summary>
        private string installPath;
        public RegistryIniter(string installPath)
        {
            this.installPath = installPath;
        }

        /// <summary>
        /// Writes the LorraNoLauncher Run value as a quoted command line, e.g. "C:\P\Starter.exe"
        /// /start, so a path with spaces stays one argument; if the Run key cannot be opened for
        /// writing, nothing happens and no error is raised.
        /// </summary>
        private void setAutoRun()
        {
            RegistryKey rkey = Registry.CurrentUser.OpenSubKey(AUTO_RUN_KEY, true);
            if (rkey != null)
            {
                rkey.SetValue("LorraNoLauncher", "\"" +installPath + "Starter.exe\" /start");
                rkey.Close();
            }
        }

        /// <summary>
        /// DeleteValue throws when the value is absent, so a missing entry is only logged and the
        /// key is still closed.
        /// </summary>
        private void unsetAutoRun()
        {
            RegistryKey rkey = Registry.CurrentUser.OpenSubKey(AUTO_RUN_KEY, true);
            if (rkey == null)
            {
                return;
            }
            try
            {
                rkey.DeleteValue("LorraNoLauncher");
            }
            catch (Exception e)
            {
                writeLog(installPath, e.Message);
            }
            rkey.Close();
        }

        /// <summary>
        /// Registers the 07 add-in and its appointment form region; if the Addins key cannot be
        /// opened or created, the form-region step is skipped too.
        /// </summary>
        private void setRegistry07()
        {
            string subKey = "Software\\\\Microsoft\\\\Office\\\\Outlook\\\\Addins\\\\LorraNo07";
            RegistryKey ikey = Utils.openCreateKey(Registry.CurrentUser, subKey);
            if (ikey == null)
            {
                return;
            }
            ikey.SetValue("Description", "LorraNo for outlook 2007");
            ikey.SetValue("FriendlyName", "LorraNo07");
            String manifest = "file:///" + installPath + "LorraNo07.vsto|vstolocal";
            ikey.SetValue("Manifest", manifest.Replace('\\', '/'));
            // 3 is the Office LoadBehavior value for an add-in that loads at startup.
            ikey.SetValue("LoadBehavior", 3);
            ikey.Close();
            subKey = "Software\\\\Microsoft\\\\Office\\\\Outlook\\\\FormRegions\\\\IPM.Appointment";
            ikey = Utils.openCreateKey(Registry.CurrentUser, subKey);
            if (ikey != null)
            {
                ikey.SetValue("LorraNo07.EventFormRegion", "=LorraNo07");
                ikey.Close();
            }
        }

        private void setRegistry10()
        {
            string subKey = "Software\\\\Microsoft\\\\Office\\\\Outlook\\\\Addins\\\\LorraNo10";
            RegistryKey ikey = Utils.openCreateKey(Registry.CurrentUser, subKey);
            if (ikey == null)
            {
                return;
            }
            ikey.SetValue("Description", "LorraNo for outlook 2010");
            ikey.SetValue("FriendlyName", "LorraNo10");
            String manifest = "file:///" + installPath + "LorraNo10.vsto|vstolocal";
            ikey.SetValue("Manifest", manifest.Replace('\\', '/'));
            ikey.SetValue("FriendlyName", "LorraNo10");
            ikey.SetValue("LoadBehavior", 3);
            ikey.Close();
            subKey = "Software\\\\Microsoft\\\\Office\\\\Outlook\\\\FormRegions\\\\IPM.Appointment";
            ikey = Utils.openCreateKey(Registry.CurrentUser, subKey);
            if (ikey != null)
            {
                ikey.SetValue("LorraNo10.EventFormRegion", "=LorraNo10");
                ikey.Close();
            }
        }

        /// <summary>
        /// Registers the add-in for the detected Outlook and deletes the other variant's keys, so
        /// one registration remains; with neither detected only the Run entry is written.
        /// Exceptions are logged with stack trace, not rethrown, and one thrown earlier skips
        /// setAutoRun.
        /// </summary>
        public void setRegistry()
        {
            try
            {
                if (Utils.isOutlook07())
                {
                    writeLog(installPath, "Set registry for outlook 2007");
                    setRegistry07();
                    unsetRegistry10();
                }
                else if (Utils.isOutlook10())
                {
                    writeLog(installPath, "Set registry for outlook 2010");
                    setRegistry10();
                    unsetRegistry07();
                }
                setAutoRun();
            }
            catch (Exception e)
            {
                writeLog(installPath, e.Message);
                writeLog(installPath, e.StackTrace);
            }
        }

        /// <summary>
        /// The existence check avoids the exception DeleteSubKey raises for a missing key; being
        /// static lets cleanRegistry call it without an install path.
        /// </summary>
        private static void unsetRegistry07()
        {
            string subKey = "Software\\\\Microsoft\\\\Office\\\\Outlook\\\\Addins\\\\LorraNo07";
            if (Utils.registrySubkeyExists(Registry.CurrentUser, subKey))
            {
                Registry.CurrentUser.DeleteSubKey(subKey);
            }
            unsetFormRegion("LorraNo07.EventFormRegion");
        }

        /// <summary>
        /// A missing value makes DeleteValue throw, which is ignored, so repeated calls are
        /// harmless.
        /// </summary>
        private static void unsetFormRegion(string keyname)
        {
            string subKey = "Software\\\\Microsoft\\\\Office\\\\Outlook\\\\FormRegions\\\\IPM.Appointment";
            RegistryKey ikey = Utils.openCreateKey(Registry.CurrentUser, subKey);
            if (ikey == null)
            {
                return;
            }
            try
            {
                ikey.DeleteValue(keyname);
            }
            catch (Exception )
            {
            }
            ikey.Close();
        }

        private static void unsetRegistry10()
        {
            string subKey = "Software\\\\Microsoft\\\\Office\\\\Outlook\\\\Addins\\\\LorraNo10";
            if (Utils.registrySubkeyExists(Registry.CurrentUser, subKey))
            {
                Registry.CurrentUser.DeleteSubKey(subKey);
            }
            unsetFormRegion("LorraNo10.EventFormRegion");
        }

        /// <summary>
        /// Reverses setRegistry for the detected Outlook only, leaving the other variant's keys,
        /// then removes the Run entry; errors are logged, not rethrown.
        /// </summary>
        public void unsetRegistry()
        {
            try
            {
                if (Utils.isOutlook07())
                {
                    writeLog(installPath, "Unset registry for outlook 2007");
                    unsetRegistry07();
                }
                else if (Utils.isOutlook10())
                {
                    writeLog(installPath, "Unset registry for outlook 2010");
                    unsetRegistry10();
                }
                unsetAutoRun();
            }
            catch (Exception e)
            {
                writeLog(installPath, e.Message);
                writeLog(installPath, e.StackTrace);
            }
        }

        private static string getInstallPath(string keyName)
        {
            RegistryKey rkey = Registry.CurrentUser.OpenSubKey(keyName);
            if (rkey == null)
            {
                return null;
            }
            string manifest = rkey.GetValue("Manifest").ToString();
            if (manifest.Length < 10)
            {
                rkey.Close();
                return null;
            }
            manifest = manifest.Substring(8).Replace('/', '\\');
            int pos = manifest.Length - 10;
            manifest = manifest.Substring(0, pos);
            rkey.Close();
            FileInfo fi = new FileInfo(manifest);
            return fi.DirectoryName + "\\";
        }

        /// <summary>
        /// Tries the 07 key first, then the 10 key; null means neither yields a path.
        /// </summary>
        public static string getInstallPath()
        {
            string path = getInstallPath("Software\\Microsoft\\Office\\Outlook\\Addins\\LorraNo07");
            if (path != null)
            {
                return path;
            }
            return getInstallPath("Software\\Microsoft\\Office\\Outlook\\Addins\\LorraNo10");
        }

        /// <summary>
        /// Clears the shutdown file before launching LorraNoServer.exe as the logon user; the
        /// outcome and any exception are only logged, so callers get no failure signal.
        /// </summary>
        public void startIndexerAsCurrentUser()
        {
            string path = installPath + "LorraNoServer.exe";
            Utils.removeShutdownFile();
            writeLog(installPath, path);
            try
            {
                if (!ProcessUtility.startProcessAsLogonUser(path, null))
                {
                    writeLog(installPath, "startIndexerAsCurrentUser failed");
                }
                else
                {
                      writeLog(installPath, "startIndexerAsCurrentUser succeeded");
                }
                
            }
            catch (Exception e)
            {
                writeLog(installPath, e.Message);
            }
        }

        /// <summary>
        /// Same launch through ProcessUtility.startProgram, returning its success flag and logging
        /// nothing.
        /// </summary>
        public bool startIndexer()
        {
            Utils.removeShutdownFile();
            return ProcessUtility.startProgram(installPath + "LorraNoServer.exe", null);
        }

        /**
         * This function will be invoked when reinstall addin by msi
         */
        public static void resetRegistry()
        {
            // Without an existing add-in registration there is no path to rebuild from, so nothing
            // is written.
            string path = getInstallPath();
            if (path == null)
            {
                return;
            }
            RegistryIniter init = new RegistryIniter(path);
            init.setRegistry();
        }

        /**
         * Clean registry will be invoked when uninstall addin
         */
        public static void cleanRegistry()
        {
            // Removes both variants whatever Outlook is installed; the Run entry is untouched.
            unsetRegistry10();
            unsetRegistry07();
        }

        /// <summary>
        /// Appends "yyyy-MM-dd HH:mm:ss message" to dir + install.log, so dir needs a trailing
        /// separator; I/O errors are swallowed so logging never aborts an install step.
        /// </summary>
        public static void writeLog(string dir, string msg)
        {
            try
            {
                File.AppendAllText(dir + "install.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
