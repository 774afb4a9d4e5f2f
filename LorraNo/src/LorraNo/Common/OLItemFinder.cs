/*
 * Runs a query against one folder and feeds the results to a listener until it returns false.
 * OLItemFinder restricts Items and passes each item object, while OLDASLFinder reads rows from
 * Folder.GetTable and passes each Row. Both also give the listener the folder's DefaultItemType.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;

namespace LorraNo.Common
{
    public class OLItemFinder
    {
        private String m_query;
        private Folder m_folder;

        public OLItemFinder(String query, Folder folder)
        {
            m_query = query;
            m_folder = folder;
        }
        public void findItems(OLItemListener l)
        {
            Items all = m_folder.Items.Restrict(m_query);
            foreach (Object o in all)
            {
                // keep processing until false is retruned which can
                // happen in an error condition
                if (!l.processItem(o, m_folder.DefaultItemType))
                {
                    break;
                }
                // The COM reference is released once the listener returns, so a listener must not
                // keep the item.
                Marshal.ReleaseComObject(o);
            }
        }
    }

    public class OLDASLFinder
    {
        private String m_query;
        private Folder m_folder;

        public OLDASLFinder(String query, Folder folder)
        {
            m_query = query;
            m_folder = folder;
        }
        public void findItems(OLRowListener l)
        {
            // olUserItems limits the table to user items; GetNextRow advances until EndOfTable.
            Table table = m_folder.GetTable(m_query, OlTableContents.olUserItems);
            while (!table.EndOfTable)
            {
                Row r = table.GetNextRow();
                if (!l.processRow(r, m_folder.DefaultItemType))
                {
                    break;
                }
            }
        }
    }
}
