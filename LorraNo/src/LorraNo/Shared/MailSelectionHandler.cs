/*
 * Reports the item the user selects in an Outlook explorer to the embedded web page. Each time
 * explorer_SelectionChange runs, it reads the current selection and converts the first mail,
 * meeting or appointment to a MailInfo through MailManager. It then sends the result's source
 * string with the SET_CURRENT_SELECTED_MAIL call of BrowserCmdSender.
 */
using System;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;

using LorraNo.Catalog;
using LorraNo.Common;
using LorraNo.Helpers;

namespace LorraNo.Shared
{
    public class MailSelectionHandler
    {
        Outlook.Explorer explorer;
        BrowserCmdSender cmdSender;

        public MailSelectionHandler(Outlook.Explorer explorer, BrowserCmdSender cmdSender)
        {
            this.explorer = explorer;
            this.cmdSender = cmdSender;
        }

        /// <summary>
        /// Tell the web page when the user selects a new item on outlook.
        /// </summary>
        public void explorer_SelectionChange()
        {
            Outlook.Selection selection = explorer.Selection;
            // An empty selection sends nothing.
            if (selection.Count == 0)
            {
                return;
            }

            // Any exception from the conversion or the call is swallowed, so a failing item leaves
            // the page unchanged.
            try
            {
                MailInfo info = null;
                // Outlook collections are 1-based, so index 1 is the first selected item; any
                // further selected items are ignored.
                Object item = selection[1];
                if (item is Outlook.MailItem)
                {
                    info = MailManager.mailItemToMailInfo((Outlook.MailItem)item);
                }
                else if (item is Outlook.MeetingItem)
                {

                    info = MailManager.meetingItemToMailInfo((Outlook.MeetingItem)item);
                }
                else if (item is Outlook.AppointmentItem)
                {

                    info = MailManager.appointmentItemToMailInfo((Outlook.AppointmentItem)item);
                }

                // Items with no sender email are not reported.
                if (info.sender == null
                    || info.sender.email == null
                    || info.sender.email.Length == 0)
                {
                    return;
                }

                cmdSender.invokeCall(BrowserCmdSender.SET_CURRENT_SELECTED_MAIL,
                new String[1] { info.toSourceString() });
            }
            catch (Exception)
            {
            }

        }
    }
}
