using System;
using System.Diagnostics;
using System.IO;

namespace LorraNo.Helpers
{
    public class ProcessUtility
    {
        /// <summary>False when the file is missing or the start fails.</summary>
        public static bool startProgram(string path, string args)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            // Mono starts a managed .exe by itself but finds its assemblies only through a native path.
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(path, args ?? "");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(path);
                return Process.Start(psi) != null;
            }
            catch (Exception e)
            {
                Log.error("startProgram " + path + ":" + e.Message);
                return false;
            }
        }

        /// <summary>The installer already runs as the logged-on user, so this starts the program the same way.</summary>
        public static bool startProcessAsLogonUser(string path, string args)
        {
            return startProgram(path, args);
        }

        public static bool openUrlInBrowser(string url)
        {
            return shellOpen(url);
        }

        public static bool openNativeFile(string path)
        {
            return File.Exists(path) && shellOpen(path);
        }

        private static bool shellOpen(string target)
        {
            try
            {
                Process.Start(target);
                return true;
            }
            catch (Exception e)
            {
                Log.error("shellOpen " + target + ":" + e.Message);
                return false;
            }
        }
    }
}
