/*
 * Singleton set of email addresses that Outlook resolves to Exchange users or distribution lists,
 * with a method that refreshes each one's busy map. add may be called from several threads, so the
 * set is guarded by locking the instance. refreshBusyMap waits until inited is set or a stop is
 * requested, then copies the set under the lock before the slow Outlook calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using System.Threading;
using LorraNo.Common;
using LorraNo.Helpers;

namespace LorraNo.Shared
{
    public class RecentContactCache
    {
        HashSet<string> contacts = new HashSet<string>();
        private static readonly RecentContactCache inst = new RecentContactCache();
        private RecentContactCache()
        {
           
        }

        public static RecentContactCache instance
        {
            get
            {
                return inst;
            }

        }
        private Microsoft.Office.Interop.Outlook.NameSpace m_session;

        public Microsoft.Office.Interop.Outlook.NameSpace session
        {
            get { return m_session; }
            set { m_session = value; }
        }

        /// <summary>
        /// Volatile so the wait loop in refreshBusyMap sees a value set from another thread.
        /// </summary>
        private volatile bool m_inited = false;
        public bool inited
        {
            set { m_inited = value; }
            get { return m_inited; }
        }

        /// <summary>
        /// Needs session set. Addresses Outlook cannot resolve, or that resolve to anything other
        /// than an Exchange user or distribution list, are not stored.
        /// </summary>
        public void add(string email)
        {
            Recipient recipient = m_session.CreateRecipient(email);
            if (!recipient.Resolve())
            {
                return;
            }

            if (recipient.AddressEntry.AddressEntryUserType == OlAddressEntryUserType.olExchangeDistributionListAddressEntry ||
                    recipient.AddressEntry.AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry)
            { 
                lock (this)
                {
                    if (!contacts.Contains(email))
                    {
                        contacts.Add(email);
                    }
                }
            }
        }

        public void refreshBusyMap()
        {
            while (!m_inited && !StateControl.instance.stop)
            {
                Thread.Sleep(1000);
            }

            // The copy is taken under the lock so add can keep running during the per-address
            // fetches; addresses added later wait for the next call.
            string[] es;
            lock(this)
            {
                es = contacts.ToArray();
            }

            for (int i = 0; i < es.Length; i++)
            {
                OLBusyMapFetcher fetcher = new OLBusyMapFetcher(m_session, es[i], DateTime.Now);
                fetcher.getDayBusyMapDirect();
            }
        }

    }
}
