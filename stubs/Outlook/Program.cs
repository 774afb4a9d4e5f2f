// Stands in for Outlook itself (OUTLOOK.EXE) hosting the LorraNo add-in: registers as Outlook 2010,
// opens the mailbox file, starts the add-in, runs, stops it and writes the mailbox back.
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace OutlookStandIn
{
    public class Program
    {
        /// <summary>
        /// Outlook.exe MAILBOX.json [SECONDS]; SECONDS defaults to 30.
        /// </summary>
        public static void Main(string[] args)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("Outlook.Application\\CurVer"))
            {
                key.SetValue("", "Outlook.Application.14");
            }
            Microsoft.Office.Interop.Outlook.Application app = Mailbox.load(args[0]);
            OLPlugin.ThisAddIn addIn = new OLPlugin.ThisAddIn(app, new Microsoft.Office.Tools.CustomTaskPaneCollection());
            Mailbox.guard(() => addIn.ThisAddIn_Startup(addIn, EventArgs.Empty));
            // The explorer opens on the mailbox's selection and tells the add-in, as Outlook does.
            ((Expl)app.ActiveExplorer()).select(Mailbox.box.Selection.ToArray());
            Thread.Sleep(1000 * (args.Length > 1 ? int.Parse(args[1]) : 30));
            Mailbox.guard(() => addIn.ThisAddIn_Shutdown(addIn, EventArgs.Empty));
            Mailbox.save(app, args[0]);
            // Outlook's process ends, and the add-in's threads with it.
            Environment.Exit(0);
        }
    }
}
