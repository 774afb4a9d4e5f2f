/*
 * Walks the contact folders found by OLFolderEnumerator and hands each contact item to a
 * ContactListener, stopping the whole walk as soon as the listener returns false. Folders whose
 * name contains "deleted", in any case, are skipped. A nonzero hour count restricts each folder to
 * items modified within that window through a QueryMaker filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;

namespace LorraNo.Common
{
    public class OLContactEnumerator
    {
        private NameSpace m_session;

        public OLContactEnumerator(NameSpace session)
        {
            m_session = session;
        }

        /// <summary>
        /// Items is 1-based, hence the loop runs 1..Count. Entries that are not ContactItem are
        /// skipped, and an exception on one item is swallowed so the rest still run. Returns false
        /// only when the listener asks to stop.
        /// </summary>
        private Boolean fetchContactsFromFolder(Folder folder, ContactListener l,int lastModifiedHours)
        {
            Items items = null;
            if ( lastModifiedHours != 0 )
            {
                String query = QueryMaker.findModifiedAddressInLastNHours(lastModifiedHours);
                items = folder.Items.Restrict(query);
            }
            else
            {
                items = folder.Items;
            }
            for (int i = 1; i <= items.Count; i++)
            {
                try
                {
                    ContactItem c = items[i] as ContactItem;
                    if (c == null)
                    {
                        continue;
                    }
                    if (!l.processItem(c))
                    {
                        return false;
                    }
                }
                catch (System.Exception)
                {
                }
            }
            return true;
        }

        public void fetchOlContacts(ContactListener l,int lastModifiedHours)
        {
            OLFolderEnumerator folderEnumerator = new OLFolderEnumerator(m_session);
            List<Folder> folders = folderEnumerator.getContactFolders();
            for (int i = 0; i < folders.Count; i++)
            {
                Folder f = folders[i];
                String fname = f.Name;
                if (fname.ToLower().Contains("deleted"))
                {
                    continue;
                }
                if (!fetchContactsFromFolder(f, l,lastModifiedHours))
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Passing 0 turns off the time filter, so every contact is read.
        /// </summary>
        public void fetchOlContacts(ContactListener l )
        {
            fetchOlContacts(l, 0);
        }
    }

}
