using System;
using OutLook = Microsoft.Office.Interop.Outlook;

using LorraNo.Catalog;
using LorraNo.Helpers;

namespace LorraNo.Common
{
    /// <summary>
    /// Listen contact information in OL.
    /// </summary>
    public class OLAddressEnumerator
    {
        OutLook.NameSpace m_session;

        public OLAddressEnumerator(OutLook.NameSpace session)
        {
            m_session = session;
        }

        private void listContactInList(OutLook.AddressList list, AddressListener l)
        {
            // Retrieve the collection of address entries in the list.
            OutLook.AddressEntries entries = list.AddressEntries;

            // Enumerate the collection and pass each address to the listener.
            foreach (OutLook.AddressEntry entry in entries)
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
            OutLook.AddressList list = m_session.GetGlobalAddressList();

            listContactInList(list, l);
        }

        private bool processEntry(OutLook.AddressEntry entry, AddressListener l)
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
