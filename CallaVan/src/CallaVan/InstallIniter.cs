/*
 * Works as an installer component (RunInstaller(true)) whose Commit, Rollback and Uninstall steps
 * act on the folder given in the "InstallLoc" context parameter. Commit sets registry entries
 * through RegistryIniter, installs runtimes through RuntimeInitor, then starts the indexer,
 * logging each step under the install path. Rollback and Uninstall both call unsetRegistry.
 * Uninstall first sends an UninstallReq and ignores any failure of that send.
 */
namespace CallaVan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Net.Sockets;
    using System.Security.Permissions;

    [RunInstaller(true)]
    public class InstallIniter : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            // components is released only on an explicit Dispose, not during finalization.
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        public InstallIniter()
        {
            InitializeComponent();
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            // base.Commit runs first. An exception from any later step stops the steps after it.
            base.Commit(savedState);
            string install_path = this.getInstallPath();

            RegistryIniter reg_writer = new RegistryIniter(install_path);
            RegistryIniter.writeLog(install_path, "Set regsitry");
            reg_writer.setRegistry();

            RuntimeInitor runtime_initor = new RuntimeInitor(install_path);
            RegistryIniter.writeLog(install_path, "install runtime");
            runtime_initor.installRuntimes();
            RegistryIniter.writeLog(install_path, "start indexer");
            reg_writer.startIndexerAsCurrentUser();
            RegistryIniter.writeLog(install_path, "Commit done");
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            RegistryIniter reg_writer = new RegistryIniter(getInstallPath());
            reg_writer.unsetRegistry();
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            notifyUninstall();
            base.Uninstall(savedState);
            RegistryIniter reg_writer = new RegistryIniter(getInstallPath());
            reg_writer.unsetRegistry();
        }

        private void notifyUninstall()
        {
            // Any exception while sending is swallowed, so uninstall goes on even if the request
            // cannot be delivered.
            try
            {
                LorraNo.InboxData.UninstallReq req = new LorraNo.InboxData.UninstallReq();
                LorraNo.InboxData.LorraNoClient.sendRequest(req);
            }
            catch
            { }
        }

        private string getInstallPath()
        {
            string install_path = Context.Parameters["InstallLoc"];
            try
            {
                // The literal "\\\\" is two backslashes, so only a path ending in a doubled
                // separator is trimmed, by one character. For example, "C:\App\\" becomes
                // "C:\App\". If InstallLoc is missing, EndsWith throws on null, the catch swallows
                // it and null is returned.
                if (install_path.EndsWith("\\\\"))
                {
                    install_path = install_path.Substring(0, install_path.Length - 1);
                }
            }
            catch
            { }
            return install_path;
        }
    }
}
