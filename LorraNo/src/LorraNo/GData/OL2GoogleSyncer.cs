/*
 * Scheduled syncer that copies Outlook calendar data to Google when the session is online. The
 * base DataSyncer calls doSync, uses getInterval for the period and checks runNow for an immediate
 * run.
 */
using LorraNo.Helpers;
using LorraNo.Catalog;
using LorraNo.Common;
using Microsoft.Office.Interop.Outlook;
using Google.GData.Extensions;


namespace LorraNo.GData
{
    public class OL2GoogleSyncer : DataSyncer
    {
        NameSpace m_session;
        OL2GCalSyncer calSyncer;
        OL2GContactSyncer contactSyncer;

        public OL2GoogleSyncer(NameSpace session)
        {            
            m_session = session;
            calSyncer = new OL2GCalSyncer(session);
            contactSyncer = new OL2GContactSyncer(m_session);
        }
        
        protected override bool doSync() {
            
            // Returns false without syncing while Outlook is offline.
            if (m_session.Offline)
                return false;
            calSyncer.sync();

            return true;
        }

        protected override int getInterval()
        {
            // Period value handed to the base scheduler.
            return 900;
        }

        protected override bool runNow()
        {
            // Reads and clears the syncCalendar request flag, so each request triggers one
            // immediate run.
            bool r = m_ctl.syncCalendar;
            m_ctl.syncCalendar = false;
            return r;
        }
    }
}
