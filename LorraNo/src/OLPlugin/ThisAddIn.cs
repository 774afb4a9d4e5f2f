/*
 * Outlook's add-in entry point. On startup it gives the session to AccountManager and MasterSyncer
 * and starts the syncer. It then builds the task pane and routes the explorer's selection changes
 * to the pane through MailSelectionHandler. On shutdown it raises the shared stop flag, waits for
 * the syncer, and closes the pane.
 */
using System;
using Microsoft.Office.Tools;
using Outlook = Microsoft.Office.Interop.Outlook;
using LorraNo.Common;
using LorraNo.Helpers;
using LorraNo.Shared;

namespace OLPlugin
{
    /// <summary>
    /// What Outlook loads: hands the session to the syncers, starts them and opens the LorraNo
    /// task pane, which follows the explorer's selection.
    /// </summary>
    public partial class ThisAddIn
    {
        public Outlook.Application Application;
        public CustomTaskPaneCollection CustomTaskPanes;
        private CustomPaneConnector m_pane;
        private MailSelectionHandler m_selectionHandler;

        public ThisAddIn(Outlook.Application application, CustomTaskPaneCollection customTaskPanes)
        {
            Application = application;
            CustomTaskPanes = customTaskPanes;
        }

        public void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Outlook.NameSpace session = Application.Session;
            // Both singletons get the session before start, since the syncer is started with
            // whatever session it holds.
            AccountManager.instance.session = session;
            MasterSyncer.instance.session = session;
            MasterSyncer.instance.start();
            // Only the pane setup is guarded. If it throws, for example when no explorer is open,
            // the error is logged and the syncers keep running with no pane.
            try
            {
                Outlook.Explorer explorer = Application.ActiveExplorer();
                m_pane = new CustomPaneConnector(session, explorer, CustomTaskPanes, Settings.mainUrl(), Brand.getShortCompanyName(), null);
                m_selectionHandler = new MailSelectionHandler(explorer, new BrowserCmdSender(m_pane.Browser));
                explorer.SelectionChange += m_selectionHandler.explorer_SelectionChange;
            }
            catch (Exception ex)
            {
                Log.error("ThisAddIn_Startup: task pane:" + ex.Message);
            }
        }

        public void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            // The stop flag must be set before waitForDone, since the syncer threads read it to
            // end their work.
            StateControl.instance.stop = true;
            MasterSyncer.instance.waitForDone();
            // m_pane stays null when startup failed before it was assigned.
            if (m_pane != null)
            {
                m_pane.Close();
            }
        }
    }
}
