/*
 * Process-wide singleton that seeds default properties and starts five background threads, each
 * running the sync method of one syncer. Three of the syncers receive the Outlook session when
 * they are built, so session has to be set before start. start runs initProperties first, so the
 * properties exist before any worker reads them, and waitForDone then joins the started threads in
 * turn.
 */
using LorraNo;
using LorraNo.Catalog;
using System;
using System.Threading;
using LorraNo.Helpers;
using LorraNo.Common;
using LorraNo.GData;
namespace LorraNo.Shared
{
    public class MasterSyncer
    {
        private static readonly MasterSyncer inst = new MasterSyncer();
        
        public static MasterSyncer instance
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

        private Thread m_mailWorker;
        private Thread m_gcalWorker;
        private Thread m_gBusyFreeWorker;
        private Thread m_lorraNoWorker;
        private Thread m_contactWorker;

        private MasterSyncer()
        {
            
        }

        /// <summary>
        /// Inserts a default value for each property, then records the session owner as
        /// current_user when one is found, and writes the running build number to version when the
        /// stored one differs. It all runs in one open catalog, which the NoLock property calls
        /// use.
        /// </summary>
        private void initProperties()
        {
            using(DBCatalog catalog = CatalogFactory.catalog()){
            catalog.execSimple("insert into properties (key,value) values('last_addr_sync_time', 0)");
            catalog.execSimple("insert into properties (key,value) values('last_mail_content_sync_time', 0)");
            catalog.execSimple("insert into properties (key,value) values('auto_share', 'true')");
            catalog.execSimple("insert into properties (key,value) values('notify_share', 'true')");
            catalog.execSimple("insert into properties (key,value) values('version', '0')");
            catalog.execSimple("insert into properties (key,value) values('last_gconatct_sync_time', 0)");
            catalog.execSimple("insert into properties (key,value) values('sync_gcal', 'true')");
            catalog.execSimple("insert into properties (key,value) values('sync_gcontact', 'false')");
            catalog.execSimple("insert into properties (key,value) values('sync_gtask', 'false')");
            catalog.execSimple("insert into properties (key,value) values('current_user', '')");

            Contact owner = AccountManager.instance.getSessionUser();
            if (owner != null)
            {
                Property.setPropertyNoLock(catalog, "current_user", owner.email);
            }

            long currentVersion = Property.getLongPropertyNoLock(catalog, "version");
            if (currentVersion != Helpers.Version.buildNumber)
            {
                Property.setPropertyNoLock(catalog, "version", ""+Helpers.Version.buildNumber);
            }

            }
        }

        public void syncAccounts()
        {
            initProperties();
        }

        /// <summary>
        /// Starts the five threads and returns without waiting; call waitForDone to block until
        /// they finish.
        /// </summary>
        public void start()
        {
            syncAccounts();

            MailArchiveBuilder newArch = new MailArchiveBuilder(m_session);
            m_mailWorker = new Thread(newArch.sync);
            m_mailWorker.Start();

            OL2GoogleSyncer gcalSync = new OL2GoogleSyncer(m_session);
            m_gcalWorker = new Thread(gcalSync.sync);
            m_gcalWorker.Start();

            GCalBusyFreeSyncer busySyncer = new GCalBusyFreeSyncer();
            m_gBusyFreeWorker = new Thread(busySyncer.sync);
            m_gBusyFreeWorker.Start();

            LorraNoSyncer srv = new LorraNoSyncer();
            m_lorraNoWorker = new Thread(srv.sync);
            m_lorraNoWorker.Start();

            Ol2DBSyncer contactSyncer = new Ol2DBSyncer(m_session);
            m_contactWorker = new Thread(contactSyncer.sync);
            m_contactWorker.Start();
        }

        /// <summary>
        /// Joins the workers one after another and returns only after every started thread has
        /// ended; the null checks make it a no-op before start.
        /// </summary>
        public void waitForDone()
        {
            if (m_mailWorker != null)
            {
                m_mailWorker.Join();
            }

            if (m_gcalWorker != null)
            {
                m_gcalWorker.Join();
            }

            if (m_gBusyFreeWorker != null)
            {
                m_gBusyFreeWorker.Join();
            }
            if (m_lorraNoWorker != null)
            {
                m_lorraNoWorker.Join();
            }
            if (m_contactWorker != null)
            {
                m_contactWorker.Join();
            }
        }
    }
}
