/*
 * Describes one SQLite catalog file. It normalizes the file name to end in .db, hands out a lock
 * for access, and supplies the table-creation statements. It also holds format strings for
 * reading, seeding and updating rows of the properties key/value table. Subclasses can replace the
 * lock and the schema through the virtual getLock and dbCreationSql.
 */
using System.Threading;
using System;

namespace LorraNo.Catalog
{
    /// <summary>
    /// This is a class to describe a catalog. Wich include these information:
    /// 1. sql to create the catalog
    /// 2. Its filename. We name the file based on a key
    /// 3. A mutex object to control the access of the catalog
    /// </summary>
    public class CatalogKey
    {
        /// <summary>
        /// String.Format places {0}, the property key, inside the quotes.
        /// </summary>
        public const String SQL_GET_PROPERTY = "select value from properties where key='{0}'";

        public const String SQL_GET_LAST_MAIL_SYNC_TIME = "select value from properties where key='last_mail_sync_time'";
        /// <summary>
        /// The set statements insert {0} unquoted, so they expect a number such as a time count;
        /// SQL_UPDATE_CURRENT_USER quotes its value instead.
        /// </summary>
        public const String SQL_SET_LAST_MAIL_SYNC_TIME = "update properties set value={0} where key='last_mail_sync_time'";

        public const String SQL_GET_LAST_ADDR_BOOK_SYNC_TIME = "select value from properties where key='last_addr_sync_time'";
        public const String SQL_SET_LAST_ADDR_BOOK_SYNC_TIME = "update properties set value={0} where key='last_addr_sync_time'";
        public const String SQL_INSERT_LAST_ADDR_BOOK_SYNC_TIME = "insert into properties (key,value) values('last_addr_sync_time', 0)";

        /// <summary>
        /// The get, set and insert statements share one key spelling, so changing it in one but not
        /// the others makes the get and set miss the inserted row.
        /// </summary>
        public const String SQL_GET_LAST_GCONTACT_SYNC_TIME = "select value from properties where key='last_gconatct_sync_time'";
        public const String SQL_SET_LAST_GCONTACT_SYNC_TIME = "update properties set value={0} where key='last_gconatct_sync_time'";
        public const String SQL_INSERT_LAST_GCONTACT_SYNC_TIME = "insert into properties (key,value) values('last_gconatct_sync_time', 0)";

        /// <summary>
        /// These inserts seed default rows. Because properties.key is unique regardless of case,
        /// repeating one for an existing key fails rather than adding a duplicate.
        /// </summary>
        public const String SQL_INSERT_AUTO_SHARE = "insert into properties (key,value) values('auto_share', 'true')";
        public const String SQL_INSERT_NOTIFY_SHARE = "insert into properties (key,value) values('notify_share', 'true')";
        public const String SQL_INSERT_SYNC_GCAL = "insert into properties (key,value) values('sync_gcal', 'true')";
        public const String SQL_INSERT_SYNC_GCONTACT = "insert into properties (key,value) values('sync_gcontact', 'false')";
        public const String SQL_INSERT_SYNC_GTASK = "insert into properties (key,value) values('sync_gtask', 'false')";

        public const String SQL_INSERT_BUILD_VERSION = "insert into properties (key,value) values('version', '0')";
        public const String SQL_UPDATE_BUILD_VERSION = "update properties set value={0} where key='version'";

        public const String SQL_GET_LAST_MAIL_CONTENT_SYNC_TIME = "select value from properties where key='last_mail_content_sync_time'";
        public const String SQL_SET_LAST_MAIL_CONTENT_SYNC_TIME = "update properties set value={0} where key='last_mail_content_sync_time'";
        public const String SQL_INSERT_LAST_MAIL_CONTENT_SYNC_TIME = "insert into properties (key,value) values('last_mail_content_sync_time', 0)";

        public const String SQL_INSERT_CURRENT_USER = "insert into properties (key,value) values('current_user', '')";
        public const String SQL_UPDATE_CURRENT_USER = "update properties set value='{0}' where key='current_user'";

        public const String SQL_INSERT_GUID = "insert into properties (key,value) values('client_guid', '{0}')";

        protected String m_dbName;

        /// <summary>
        /// This construct is used to create a catalog key
        /// </summary>
        /// <param name="dbName">the database name for the catalog</param>
        public CatalogKey(String dbName)
        {
            m_dbName = dbName;
            // The extension is added only when missing: "work" becomes "work.db" and "work.db"
            // stays as is. The check is case-sensitive, so "work.DB" becomes "work.DB.db". A null
            // name throws here.
            if(!m_dbName.EndsWith(".db"))
            {
                m_dbName += ".db";
            }
        }

        /// <summary>
        /// Returns the database file name
        /// </summary>
        /// <returns></returns>
        public String toString()
        {
            return m_dbName;
        }

        public String toRelativePath()
        {
            return m_dbName;
        }

        /// <summary>
        /// The setter stores the value as given, without the .db normalization the constructor
        /// applies.
        /// </summary>
        public String dbName
        {
            set
            {
                m_dbName = value;
            }
            get
            {
                return m_dbName;
            }
        }

        /// <summary>
        /// All object with the same CatalogKey will share one Mutex
        /// </summary>
        private static Mutex s_catalogMutex = new Mutex();
        /// <summary>
        /// Returns the one static Mutex shared by every instance, whatever its file name, unless a
        /// subclass overrides this method.
        /// </summary>
        public virtual Mutex getLock()
        {
            return s_catalogMutex;
        }

        /// <summary>
        /// Each statement uses "if not exists", so running the list against an existing file is
        /// harmless. The unique olId and gid constraints let each olId map to at most one gid and
        /// the reverse. The sync_id_map column order (id, olId, gid, olmd5, gmd5) is the order
        /// IDPairBinder reads by index.
        /// </summary>
        private static readonly string[] CREATION_SQLS = new string[] {
            "create table if not exists contact ( id integer primary key autoincrement not null, email text not null unique collate nocase,gmail text,fname text, lname text, share_to integer not null default 0,share_from integer not null default 0,last_note integer not null default 0)",
            "create index if not exists idx_contact_email on contact (email)",
            "create index if not exists idx_contact_fname on contact (fname)",
            "create index if not exists idx_contact_lname on contact (lname)",
            "create index if not exists idx_contact_gmail on contact (gmail)",

            "create table if not exists sync_id_map( id integer primary key autoincrement not null,olId text, gid text,olmd5 text, gmd5 text,unique(olId),unique(gid))",
            "create table if not exists mail_reminder ( id integer primary key autoincrement not null,entry_id text, appt_id text,time integer,unique(entry_id))",
            "create index if not exists idx_mail_reminder_time on mail_reminder (time)",
            "create table if not exists properties (id integer primary key autoincrement not null,key text not null unique collate nocase, value text)"
        };

        /// <summary>
        /// Returns the shared static array itself, so a change to its elements would affect every
        /// instance.
        /// </summary>
        public virtual string[] dbCreationSql
        {
            get
            {
                return CREATION_SQLS;
            }
        }
        
    }
}
