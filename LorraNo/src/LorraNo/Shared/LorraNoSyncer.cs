/*
 * Runs a periodic sync pass: it registers the user's addresses, asks the service for the gmail
 * address of shared contacts, stores any change in the contact table, and syncs ACLs. It overrides
 * DataSyncer's doSync, getInterval and runNow, and m_ctl carries the flags that force a run or an
 * ACL sync. The first pass resolves every contact with a non-zero share_to. Later passes resolve
 * only contacts still marked 'none' with share_to 2. ACLs are synced every third pass, on request,
 * or after a batch changed some contact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorraNo.Helpers;
using LorraNo.Common;
using LorraNo.Catalog;
using LorraNo.InboxData;
using Newtonsoft.Json.Linq;
using Google.GData.Calendar;
using Google.GData.Extensions;
using Google.GData.AccessControl;
using OLPlugin;
using LorraNo.GData;

namespace LorraNo.Shared
{
    public class LorraNoSyncer : DataSyncer
    {
        /// <summary>
        /// Counts the passes that got past stop(). aclRound % 3 == 0 triggers the periodic ACL
        /// sync, so it runs on passes 3, 6, 9 and so on.
        /// </summary>
        private long aclRound = 0;
        private bool initialSync = true;
        GAclSyncer aclSyncer = new GAclSyncer();

        public LorraNoSyncer()
        {
        }

        protected override bool doSync()
        {
            try
            {
                // When stop() is true the pass does nothing but still returns true.
                if (!stop())
                {
                    AccountManager.instance.register();
                    resolveGmails();
                    fetchPromotions();
                    // initialSync is cleared only after resolveGmails has read it, so just the
                    // first pass uses the wider query.
                    if (initialSync)
                    {
                        initialSync = false;
                    }
                    aclRound++;
                    if (aclRound % 3 == 0 || m_ctl.syncAcls)
                    {
                        m_ctl.syncAcls = false;
                        aclSyncer.doSync();
                    }

                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception ends the pass early, the steps after the failing one are skipped,
                // and the pass returns false.
                Log.error("LorraNoSyncer.doSync:" + e.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// mapGmail is a one-shot request and is cleared here. syncAcls stays set until doSync
        /// clears it, so it keeps asking for a run until then.
        /// </summary>
        protected override bool runNow()
        {
            bool result = m_ctl.mapGmail || m_ctl.syncAcls;
            m_ctl.mapGmail = false;
            return result;
        }

        protected override int getInterval()
        {
            return 600;
        }

        private void resolveGmails()
        {
            String query = 
                initialSync ? 
                "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE contact.share_to!=0"
                : "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE contact.gmail='none' AND contact.share_to=2";
            ContactFetcher cf = new ContactFetcher();
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                catalog.fetch(cf, query);
            }
            mapMails(cf);
        }

        private void fetchPromotions()
        {
        }

        private static String sqlText(String value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Sends one batch and writes back each returned gmail that differs from the stored one,
        /// also setting share_to to 2. Returns false for an empty reply and true only when some row
        /// was updated. Each email in the reply must be a key of contactMap, or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private bool resolveBatch(ResolveGmailReq req, Dictionary<string, Contact> contactMap)
        {
            JObject jo = LorraNoClient.sendRequest(req);
            JArray items = (JArray)jo["data"];
            if (items.Count == 0)
            {
                return false;
            }
            bool processed = false;
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                for (int i = 0; i < items.Count && !stop(); i++)
                {
                    JObject temp = (JObject)items[i];
                    String email = (String)temp["email"];
                    String gmail = (String)temp["gmail"];
                    Contact c = contactMap[email];
                    if (!c.gmail.Equals(gmail))
                    {
                        String sql = String.Format("UPDATE contact SET gmail='{0}', share_to=2  WHERE email= '{1}'", sqlText(gmail), sqlText(email));
                        catalog.execSimple(sql);
                        processed = true;
                    }
                }
            }
            return processed;
        }

        /// <summary>
        /// Sends the contacts' addresses in batches of up to 15, leaving out the current user's own
        /// addresses, and also sends the partial batch at the last contact. E.g. 40 contacts give
        /// batches of 15, 15 and 10. contactMap keeps the first Contact for each address, so a
        /// repeated address is requested twice but mapped once. If stop() ends the loop early, the
        /// pending batch is not sent.
        /// </summary>
        private void mapMails(ContactFetcher fetcher)
        {
            Dictionary<String, Contact> contactMap = new Dictionary<string, Contact>();

            ResolveGmailReq req = new ResolveGmailReq();
            int reqCount = 0;
            int total = fetcher.count();
            bool refreshAcl = false;
            for (int i = 0; i < total && !stop(); i++)
            {
                Contact c = (Contact)fetcher.getCalObject(i);
                if (!AccountManager.instance.isCurrentUser(c.email))
                {
                    reqCount++;
                    req.addEmail(c.email);
                    if (!contactMap.ContainsKey(c.email))
                    {
                        contactMap.Add(c.email, c);
                    }
                }
                if (reqCount >= 15 || i == (total - 1))
                {
                    if (reqCount > 0)
                    {
                        if (resolveBatch(req, contactMap))
                        {
                            refreshAcl = true;
                        }
                        contactMap.Clear();
                        req = new ResolveGmailReq();
                    }
                    reqCount = 0;
                }
            }
            // aclRound is 0 only before the first round of doSync, so no ACL refresh happens then.
            if (refreshAcl && aclRound != 0)
            {
                aclSyncer.doSync();
            }
        }
    }
}
