/*
 * Pulls Google free/busy times for the account owner and for each contact with a gmail, caches
 * them, and updates the contact's share columns from whether each fetch worked. getInterval and
 * runNow are the overrides for the DataSyncer base, and doSync runs fetchGCalBusyFree. That method
 * fetches the owner's times, then each contact's, collecting one FetchInfo per contact, and
 * updateShareStatus then writes the share state for each. A successful fetch is read as the
 * contact sharing with the user, and with auto_share on, such a contact is marked to share back.
 */
using Google.GData.Client;
using LorraNo.Catalog;
using LorraNo.Common;
using LorraNo.Helpers;
using System;
using System.Collections.Generic;

namespace LorraNo.GData
{
    /// <summary>
    /// succeed stays false unless a fetch for the contact's gmail worked, including when the gmail
    /// is not a valid email, and updateSharedTo then treats the contact as not sharing with the
    /// user.
    /// </summary>
    class FetchInfo
    {
        public FetchInfo(Contact c, int index) 
        {
            contact = c;
            contactIndex = index;
        }
        public Contact contact;
        public bool succeed;
        public int contactIndex = -1;
    }

    public class GCalBusyFreeSyncer : DataSyncer
    {
        public GCalBusyFreeSyncer() 
        {
        }

        GCalClient calClient;
        protected override int getInterval()
        {
            return 900;//sleep 15 mins
        }

        /// <summary>
        /// Reads and clears the syncBusyFree flag, so one request yields true only once.
        /// </summary>
        protected override bool runNow()
        {
            bool result = m_ctl.syncBusyFree;
            m_ctl.syncBusyFree = false;
            return result;
        }

        /// <summary>
        /// Any failure, including no Google connection, is swallowed and reported as false.
        /// </summary>
        protected override bool doSync()
        {
            try
            {
                fetchGCalBusyFree();
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// A successful fetch while share_from is not yet shared sets share_from to shared. Before
        /// that, with autoShare on, a contact whose share_to is noShare is marked to share and the
        /// syncAcls flag is raised. A failed fetch for a contact currently shared from drops
        /// share_from to noShare and removes its cached times. Any other case writes nothing.
        /// </summary>
        private void updateSharedTo(FetchInfo info, bool autoShare)
        {
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                if (info.succeed)
                {
                    if (info.contact.sharedFrom != Contact.ShareState.shared)
                    {
                        if (autoShare && info.contact.sharedTo == Contact.ShareState.noShare)
                        {
                            info.contact.sharedTo = Contact.ShareState.markedToShare;
                            using (Community.CsharpSqlite.SQLiteClient.SqliteCommand cmd = catalog.db.CreateCommand())
                            {
                                cmd.CommandText = "UPDATE contact SET share_to=2 WHERE email=@email";
                                cmd.Parameters.AddWithValue("@email", info.contact.email);
                                cmd.ExecuteNonQuery();
                            }
                            m_ctl.syncAcls = true;
                        }
                        updateShareFrom(catalog, info.contact.email, (int)Contact.ShareState.shared);
                           
                    }
                }else if (info.contact.sharedFrom == Contact.ShareState.shared)
                {
                    updateShareFrom(catalog, info.contact.email, (int)Contact.ShareState.noShare);
                    GCalBusyFreeCache.instance.removeTimes(info.contact.gmail);
                }
            }
        }

        private void updateShareStatus(List<FetchInfo> infoList)
        {
            bool sharing = Property.getBoolProperty("auto_share");
            foreach (FetchInfo info in infoList)
            {
                if (stop())
                {
                    return;
                }

                // Each contact is handled in its own try, so one failure is logged and the rest
                // are still updated.
                try
                {
                    updateSharedTo(info, sharing);
                }catch(Exception e)
                {
                    Log.error("updateSharedTo:" + e.Message);
                    Log.error("updateSharedTo:" + e.StackTrace);

                }
            }

        }
        /// <summary>
        /// The owner's own free/busy goes into the cache first, but only contacts get a FetchInfo.
        /// All contact rows are read and the catalog closed before the network calls start. A stop
        /// request ends the loop early, and only the contacts reached are updated.
        /// </summary>
        private void fetchGCalBusyFree()
        {
            calClient = GDataClientFactory.createCalClient();
            if (calClient == null)
            {
                throw new Exception("Cannot connect to Google account");
            }

            string gmail = Property.getStringProperty("gmail");

            if(gmail != null && gmail.Length > 0)
            {
                fetchBusyFree(gmail);
            }

            ContactFetcher contactFetcher = new ContactFetcher();
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                catalog.fetch(contactFetcher, "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE gmail!='none'");
            }

            List<FetchInfo> list = new List<FetchInfo>();
            for (int i = 0; i < contactFetcher.count() && !stop(); i++)
            {
                Contact c = (Contact)contactFetcher.getCalObject(i);
                FetchInfo info = new FetchInfo(c, i);
                
                if(Utils.isValidEmail(c.gmail))
                {
                    info.succeed = fetchBusyFree(c.gmail);
                }
                list.Add(info);
            }
            updateShareStatus(list);
        }

        private long lastLaunch = 0;
        /// <summary>
        /// True when more than 3600 seconds have passed since the last browser launch; lastLaunch
        /// starts at 0, so the first captcha always opens the page.
        /// </summary>
        private bool shouldLaunch()
        {
            long now = TimeConverter.dateTimeToSecond(DateTime.Now);
            if (now > lastLaunch + 3600)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Fetches busy times from today's midnight to the same day one month later and stores them
        /// in GCalBusyFreeCache. A captcha request opens the unlock page in the browser at most
        /// once an hour, and every failure returns false.
        /// </summary>
        private bool fetchBusyFree(string user)
        {
            try
            {
                var whenList = calClient.getFreeBusy(user, DateTime.Now.Date, DateTime.Now.Date.AddMonths(1));
                GCalBusyFreeCache.instance.saveTimes(user, whenList);
                return true;
            }
            catch (CaptchaRequiredException e)
            {
                Log.info(e.Message);
                if (shouldLaunch())
                {
                    ProcessUtility.openUrlInBrowser("https://www.google.com/accounts/DisplayUnlockCaptcha");
                    lastLaunch = TimeConverter.dateTimeToSecond(DateTime.Now);
                }

            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Quotes the email the same way as escapeSql and writes share_from on every row with that
        /// email.
        /// </summary>
        private void updateShareFrom(DBCatalog catalog, string email, int status)
        {
            string sql = string.Format("UPDATE contact SET share_from={0} WHERE email= '{1}'", status, escapeSql(email));
            catalog.execSimple(sql);
        }

        private static string escapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
