/*
 * A DataSyncer that copies e-mail addresses from Outlook contact folders into the database. It
 * runs about every 48 hours and does not run while Outlook is offline. Each run reads every folder
 * whose name does not contain "deleted". After an earlier successful run, each folder is narrowed
 * by QueryMaker's filter for the hours elapsed since then. Addresses are collected per folder into
 * a dictionary keyed by lower-case address and committed with Contact.commitContacts. When every
 * folder commits, the newest contact creation time seen, less three minutes, is stored in the
 * properties table as the next starting point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using LorraNo.Catalog;
using LorraNo.Helpers;
using LorraNo.Common;
using Exception = System.Exception;

namespace LorraNo.Shared
{
    public class Ol2DBSyncer : DataSyncer
    {     
        private NameSpace m_session;
        public Ol2DBSyncer(NameSpace session) {
            m_session = session;
        }

        protected override bool doSync()
        {
            // Returning false while offline leaves DataSyncer's round unchanged, so the sync is
            // tried again on the next one-second tick.
            if (m_session.Offline)
                return false;

            bool ret = false;
            try
            {
                syncAllContacts();
                ret = true;
            }
            catch (Exception e)
            {
                Log.error("Ol2DBSyncer.doSync():" + e.Message);
            }
            return ret;
        }

        protected override int getInterval()
        {
            // 48 × 60 × 60 = 172800 rounds of DataSyncer's one-second loop, about two days.
            return 48 * 60 * 60; // two dates
        }

        /// <summary>
        /// Cached stored sync time in seconds; 0 means it has not been read yet.
        /// </summary>
        long lastAddrSyncTime;

        /// <summary>
        /// Accepts only addresses not yet collected in this pass. The keys are Contact.email, which
        /// is lower case, so two casings of one address are one.
        /// </summary>
        public bool acceptContact(Dictionary<string, Contact> contacts, string email)
        {
            return !contacts.ContainsKey(email.ToLower()); 
        }

        /// <summary>
        /// Whole hours since the last sync, plus one. A 7200-second gap gives 2 + 1 = 3, and a
        /// 100-second gap gives 0 + 1 = 1. It returns 0 when no time is stored, which makes the
        /// folders read in full.
        /// </summary>
        private long getAddressBookSyncHours()
        {           
            long lastTs = getLastAddressBookSyncTime();
            long hours = 0;
            if (lastTs != 0)
            {
                long diff = TimeConverter.dateTimeToSecond(DateTime.Now) - lastTs;
                hours = diff / 3600 + 1;
            }            
            return hours;
        }

        private long getLastAddressBookSyncTime()
        {
            // The stored value is read while no time is held in memory, so the first pass after
            // start goes on from the last run's sync time.
            if (lastAddrSyncTime == 0)
            {
                using (DBCatalog cal = CatalogFactory.catalog())
                {
                    lastAddrSyncTime = cal.numberFromQueryString("select value from properties where key='last_addr_sync_time'");
                }
            }
            // A stored value of zero or less counts as never synced.
            if (lastAddrSyncTime <= 0)
            {
                return 0;
            }               
            return lastAddrSyncTime;
        }

        /// <summary>
        /// Newest CreationTime seen in any folder. It is a field, so it carries over from one run
        /// to the next.
        /// </summary>
        DateTime latestAddrCTime = default(DateTime);

        private void setLastAddressBookSyncTime()
        {
            // A run stopped part-way does not store its time.
            if (stop())
                return;

            // If no contact creation time has been recorded yet, the current time is used.
            latestAddrCTime = latestAddrCTime == default(DateTime) ? DateTime.Now : latestAddrCTime;
            // Subtracting 180 seconds moves the stored point three minutes earlier, so the next
            // run's window overlaps this one.
            lastAddrSyncTime = LorraNo.Helpers.TimeConverter.dateTimeToSecond(latestAddrCTime) - 180; 			
			string sql = string.Format("update properties set value={0} where key='last_addr_sync_time'",lastAddrSyncTime);
            using (DBCatalog cal = CatalogFactory.catalog())
            {
                cal.execSimple(sql);
            }
        }

        /// <summary>
        /// Takes up to three addresses from one contact, each paired with the contact's first and
        /// last name. A null, invalid or already collected address is skipped, so Add never meets a
        /// duplicate key.
        /// </summary>
        public void extractContacts(Dictionary<string, Contact> contacts, ContactItem item)
        {
            if (item.Email1Address != null && LorraNo.Helpers.Utils.isValidEmail(item.Email1Address) && acceptContact(contacts, item.Email1Address))
            {
                Contact c = new Contact(item.Email1Address, item.FirstName, item.LastName);
                contacts.Add(c.email, c);
            }
            if (item.Email2Address != null && LorraNo.Helpers.Utils.isValidEmail(item.Email2Address) && acceptContact(contacts, item.Email2Address))
            {
                Contact c = new Contact(item.Email2Address, item.FirstName, item.LastName);
                contacts.Add(c.email, c);
            }
            if (item.Email3Address != null && LorraNo.Helpers.Utils.isValidEmail(item.Email3Address) && acceptContact(contacts, item.Email3Address))
            {
                Contact c = new Contact(item.Email3Address, item.FirstName, item.LastName);
                contacts.Add(c.email, c);
            }
        }

        private bool syncRecentContactsFromAddressFolder(Folder folder, int hours)
        {           
            bool ret = true;

            Microsoft.Office.Interop.Outlook.Items items = null;
            // An hour count of 0 means no filter: every item in the folder is read.
            if (hours != 0)
            {
                string filter = QueryMaker.findModifiedAddressInLastNHours(hours);
                items = folder.Items.Restrict(filter);
            }
            else
            {
                items = folder.Items;
            }
            Dictionary<string, Contact> contacts = new Dictionary<string, Contact>();
            // Outlook Items are indexed from 1, and the loop ends early once stop is requested.
            for (int i = 1; i <= items.Count && !stop(); i++)
            {
                try
                {
                    // Items that are not ContactItem yield null and are passed over.
                    ContactItem item = items[i] as ContactItem;
                    if (item == null)
                        continue;
                    DateTime ctime = item.CreationTime;
                    if (ctime > latestAddrCTime)
                    {
                        latestAddrCTime = ctime;
                    }
                    extractContacts(contacts, item);
                }
                catch (Exception e)
                {
                    // A failing item is logged and skipped; it does not fail the folder.
                    Log.error("syncRecentContactsFromAddressFolder:" + e.Message);
                    continue;
                }
            }

            // Only a failed commit marks the folder as failed.
            if (!Contact.commitContacts(contacts))
                ret = false;
            
            return ret;
        }
        
        /// <summary>
        /// Collects contacts from OLAddressEnumerator through a ContactItemReceiver and commits
        /// them. Any exception is logged and not passed on.
        /// </summary>
        private void syncAddressLists()
        {           
            Dictionary<string, Contact> contacts = new Dictionary<string, Contact>();            
            ContactItemReceiver receiver = new ContactItemReceiver(contacts, this);
            try
            {
                OLAddressEnumerator enumerator = new OLAddressEnumerator(m_session);
                enumerator.listContact(receiver);               
                Contact.commitContacts(contacts);
            }
            catch (Exception e)
            {
                Log.error("syncAddressLists:" + e.Message);
            }           
        }

        /// <summary>
        /// The exception is rethrown after logging, so doSync catches it and returns false.
        /// </summary>
        public void syncAllContacts()
        {       
            try
            {
                syncContactsFromLocalFolders();
            }
            catch (Exception e)
            {
                Log.error("syncAllContacts:" + e.Message);
                throw;
            }            
        }                     

        public void syncContactsFromLocalFolders()
        {
            bool ret = true;              
            long hours = getAddressBookSyncHours();
            OLFolderEnumerator enumerator = new OLFolderEnumerator(m_session);
            List<Folder> addrFolders = enumerator.getContactFolders();
            // All folders use the same hour count, computed once before the loop.
            for (int i = 0; i < addrFolders.Count && !stop(); i++)
            {
                Folder f = addrFolders[i];                
                string fName = f.Name;
                // The name check ignores case.
                if (fName.ToLower().Contains("deleted")) continue;
                if (!syncRecentContactsFromAddressFolder(f, (int)hours))
                {
                    ret = false;
                }
            }
            // The time is stored only when every folder committed. A folder that failed is
            // therefore covered again by the next run's wider window.
            if (ret)
                setLastAddressBookSyncTime();
        }
    }

    /// <summary>
    /// Adds each contact whose address has not been collected yet to the shared dictionary, and
    /// returns false once stop is requested.
    /// </summary>
    class ContactItemReceiver : AddressListener
    {       
        Dictionary<string, Contact> m_contacts;        
        private StateControl m_ctl = StateControl.instance;
        private Ol2DBSyncer m_cSyncer;

        public ContactItemReceiver(Dictionary<string, Contact> contacts, Ol2DBSyncer cSyncer)
        {
            m_contacts = contacts;
            m_cSyncer = cSyncer;            
        }     
       
        public bool processContact(Contact c)
        {
            if (m_cSyncer.acceptContact(m_contacts, c.email))
                m_contacts.Add(c.email, c); 
            return !m_ctl.stop;
        }
    }
}
