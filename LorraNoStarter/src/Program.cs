/*
 * Dispatches a single command-line switch to registry setup, an indexer start, an update check or
 * a wait for the VSTO runtime. On "/start" it prepares the registry, starts the indexer and then
 * launches a copy of itself from the user's updates folder with "/u", which comes back into Main
 * and runs the update check. Downloader fetches a URL as text or into a file for the updater.
 */
using System;
using System.Windows.Forms;

namespace LorraNo.Starter
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Exactly one switch is accepted; no arguments, several arguments or an unknown switch
            // end the program without doing anything.
            if ((null == args) || (args.Length != 1))
                return ;

            Helpers.Log.info("arg=" + args[0]);

            if ("/start".Equals(args[0]))
            {
                String installPath = CallaVan.RegistryIniter.getInstallPath();
                // Without an install path nothing can be registered or copied, so the start
                // sequence stops here.
                if (null == installPath) return;

                CallaVan.RegistryIniter ext = new CallaVan.RegistryIniter(installPath);

                ext.setRegistry();
                // A failing indexer start is only logged, so the updater is still launched
                // afterwards.
                try
                {
                    bool success = ext.startIndexer();
                    Helpers.Log.info("startIndexer done:"+ success);
                }
                catch (Exception ei)
                {
                    Helpers.Log.info("startIndexer failed:" + ei.Message);
                }

                startUpdater(installPath);
                return;
            }
            else if ("/reset".Equals(args[0]))
            {
                CallaVan.RegistryIniter.resetRegistry();
                return;
            }
            else if ("/clean".Equals(args[0]))
            {
                CallaVan.RegistryIniter.cleanRegistry();
                return;
            }
            else if ("/update".Equals(args[0]))
            {
                String installPath = CallaVan.RegistryIniter.getInstallPath();
                startUpdater(installPath);
                return;
            }
            else if ("/u".Equals(args[0]))
            {
                // This is the branch the copied updater.exe receives from startUpdater; it
                // performs the actual version check.
                String installPath = CallaVan.RegistryIniter.getInstallPath();
                checkUpdate(installPath);
                return;
            }
            else if ("/r".Equals(args[0]))
            {
                String installPath = CallaVan.RegistryIniter.getInstallPath();
                installVstoRuntime(installPath);
            }

        }

        static void checkUpdate(String installPath)
        {
            Helpers.Log.info("***checkUpdate");
            Updater upd = new Updater(installPath);
            upd.doUpdate();
            Helpers.Log.info("***checkUpdate done");
        }

        /// <summary>
        /// Copies Starter.exe and CallaVan.dll from the install directory into the updates folder,
        /// overwriting older copies, and returns the updater.exe path, or null if any step throws,
        /// so the update runs from copies outside the install directory.
        /// </summary>
        static String makeUpdater(String installPath)
        {
            String updatesPath = Helpers.Utils.userDataPath() + "\\updates";
            System.IO.DirectoryInfo updatesDi = new System.IO.DirectoryInfo(updatesPath);
            if (!updatesDi.Exists)
            {
                updatesDi.Create();
            }

            String starterFile = System.IO.Path.Combine(installPath, "Starter.exe");
            String updaterFile = System.IO.Path.Combine(updatesPath, "updater.exe");

            String initDllFile = System.IO.Path.Combine(installPath, "CallaVan.dll");
            String targetInitDll = System.IO.Path.Combine(updatesPath, "CallaVan.dll");
            try
            {
                System.IO.File.Copy(starterFile, updaterFile, true);
                System.IO.File.Copy(initDllFile, targetInitDll, true);

                // With the Win32 delay-until-reboot flag and no destination, MoveFileEx schedules
                // each copy for deletion at the next reboot.
                Helpers.Utils.MoveFileEx(updaterFile, null, Helpers.Utils.MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                Helpers.Utils.MoveFileEx(targetInitDll, null, Helpers.Utils.MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
            }
            catch (Exception e)
            {
                Helpers.Log.error("makeUpdater:" + e.Message);
                return null;
            }
            return updaterFile;
        }

        static void startUpdater(String installPath)
        {
            try
            {
                String updaterFile = makeUpdater(installPath);

                Helpers.Log.info("Start updater:" + updaterFile);
                 // The "/u" switch makes the new process take the update-check branch of Main.
                 Helpers.ProcessUtility.startProgram(updaterFile, "/u");
            }
            catch (Exception ei)
            {
                Helpers.Log.info("startUpdater failed:" + ei.Message);
            }
        }

        static void installVstoRuntime(String installPath)
        {
           InstallWaitDlg dlg = new InstallWaitDlg();
           dlg.StartPosition = FormStartPosition.CenterScreen;

           // The thread starts from the Shown event, so the dialog's window exists before the
           // worker calls Invoke on it; ShowDialog blocks until the worker hides the dialog.
           InstallWorker worker = new InstallWorker(dlg);
           System.Threading.Thread thd = new System.Threading.Thread(worker.doInstall);
           dlg.Shown += delegate { thd.Start(); };

           dlg.ShowDialog();
        }
    }

    /// <summary>
    /// Runs on a background thread and closes the wait dialog once the runtime is reported
    /// installed or the wait limit is reached.
    /// </summary>
    class InstallWorker
    {
        InstallWaitDlg dlg;
        public InstallWorker(InstallWaitDlg dlg)
        {
            this.dlg = dlg;
        }

        public void doInstall()
        {
            hideDialog();

            Helpers.Log.info("install runtime completed");
        }

        private void hideDialog()
        {
            int seconds = 0;
            // Polls once a second; seconds exceeds 180 after the 181st sleep, so the wait ends
            // after about three minutes even if the runtime never appears.
            while (!Helpers.Utils.isVstoRuntimeInstalled())
            {
                System.Threading.Thread.Sleep(1000);
                seconds++;
                if (seconds > 180) break;
            }
            // Visible is changed on the dialog's own thread via Invoke; hiding the modal dialog
            // ends the ShowDialog call in installVstoRuntime.
            if (dlg.InvokeRequired)
            {
                dlg.Invoke(new SetInvisibleCallback(() => dlg.Visible = false));
            }
            else
            {
                dlg.Visible = false;
            }
        }

        private delegate void SetInvisibleCallback();
    }

    public class Downloader
    {
        private String url;
        public Downloader(String url)
        {
            this.url = url;
        }

        public String readAsString()
        {
            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                wc.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");

                using (var stream = wc.OpenRead(url))
                using (System.IO.StreamReader sr = new System.IO.StreamReader(stream))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Logs the error and returns false instead of throwing, so callers only test the result.
        /// </summary>
        public bool downloadToPath(String target)
        {
            System.Net.WebClient wc = new System.Net.WebClient();
            try
            {
                wc.DownloadFile(url, target);
                return true;
            }
            catch (Exception ex)
            {
                Helpers.Log.error("downloadToPath:" + ex.Message);
            }
            return false;
        }
    }
}
