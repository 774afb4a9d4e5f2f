using System;
using Outlook = Microsoft.Office.Interop.Outlook;

using LorraNo.Catalog;
using LorraNo.Helpers;

namespace LorraNo.Common
{
    /// <summary>
    /// Listen contact information in OL.
    /// </summary>
    public class OLAddressEnumerator
    {
        Outlook.NameSpace m_session;

        public OLAddressEnumerator(Outlook.NameSpace session)
        {
            m_session = session;
        }

        private void listContactInList(Outlook.AddressList list, AddressListener l)
        {
            // Retrieve the collection of address entries in the list.
            Outlook.AddressEntries entries = list.AddressEntries;

            // Enumerate the collection and pass each address to the listener.
            foreach (Outlook.AddressEntry entry in entries)
            {
                // The listener returning false stops the whole enumeration.
                if (!processEntry(entry, l))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Search within GAL
        /// </summary>
        /// <param name="l"></param>
        public void listContact(AddressListener l)
        {
            Outlook.AddressList list = m_session.GetGlobalAddressList();

            listContactInList(list, l);
        }

        private bool processEntry(Outlook.AddressEntry entry, AddressListener l)
        {
            String email = OLUtils.getEmailFromAddressEntry(entry);
            // Entries with no address or an invalid one are skipped, and skipping never stops
            // enumeration.
            if (email != null && Utils.isValidEmail(email))
            {
                String name = entry.Name;
                Contact con = new Contact(email, name);
                return l.processContact(con);
            }
            return true;//go on.
        }
    }
}
