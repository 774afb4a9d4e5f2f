using System;
using LorraNo.Helpers;

namespace CallaVan
{
    public class RuntimeInitor
    {
        private string installPath;

        public RuntimeInitor(string installPath)
        {
            this.installPath = installPath;
        }

        /// <summary>
        /// When the VSTO runtime is missing, starts its redistributable from the install folder and
        /// "Starter.exe /r", which shows the wait dialog until the runtime is there.
        /// </summary>
        public void installRuntimes()
        {
            if (Utils.isVstoRuntimeInstalled())
            {
                return;
            }
            RegistryIniter.writeLog(installPath, "vstor_redist started:" + ProcessUtility.startProgram(installPath + "vstor_redist.exe", "/q"));
            RegistryIniter.writeLog(installPath, "wait dialog started:" + ProcessUtility.startProgram(installPath + "Starter.exe", "/r"));
        }
    }
}
