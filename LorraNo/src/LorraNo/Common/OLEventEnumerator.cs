/*
 * Walks each appointment folder of the session and passes every appointment ending today or later
 * to a listener. Folders whose name contains "deleted", in any letter case, are skipped. The
 * listener controls the walk: when processItem returns false, fetching stops at once and the
 * remaining folders are not read.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using LorraNo.Helpers;
using System.Collections.Generic;
using LorraNo.Catalog;

namespace LorraNo.Common
{
    public class OLEventEnumerator
    {
        private NameSpace m_session;

        public OLEventEnumerator(NameSpace session)
        {
            m_session = session;
        }

        private bool fetchEventsFromFolder(Folder folder, EventListener l)
        {
            String executable = QueryMaker.findEventAfterToday();
            // Restrict applies the filter from QueryMaker, so only items whose end is at or after
            // the start of today are enumerated. Items in the result that are not appointments are
            // ignored.
            Items items = folder.Items.Restrict(executable);
            foreach (var oitem in items)
            {
                if (oitem is AppointmentItem)
                {
                    var aitem = oitem as AppointmentItem;
                    if (!l.processItem(aitem))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public void fetchOlEvents(EventListener l)
        {
            OLFolderEnumerator fe = new OLFolderEnumerator(m_session);
            List<Folder> calendarFolders = fe.getAppointmentFolders();
            for (int i = 0; i < calendarFolders.Count; i++)
            {
                Folder folder = calendarFolders[i];
                String folderName = folder.Name;
                if (folderName.ToLower().Contains("deleted"))
                {
                    continue;
                }
                if (!fetchEventsFromFolder(folder, l))
                {
                    return;
                }
            }
        }
    }
}
