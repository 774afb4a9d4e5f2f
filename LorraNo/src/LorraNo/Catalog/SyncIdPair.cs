using System;
using System.Linq;

namespace LorraNo.Catalog
{
    /// <summary>
    /// A pair of Ids which is used to link a Outlook calendar id with
    /// a Google calendar id.
    /// </summary>
    public class SyncIdPair : CalObject
    {
        /// <summary>
        /// The table is created with unique olId and unique gid, so each local item maps to at most
        /// one online item and the reverse.
        /// </summary>
        public const String TABLE = "sync_id_map";//the table name in database.

        //Some sql statements to operate the table.
        public const String SQL_INSERT_ID_PAIR = "INSERT INTO sync_id_map (olId,gid,olmd5,gmd5) VALUES('{0}','{1}','{2}','{3}')";
        public const String SQL_LOOKUP_ID_PAIR_BY_OLID = "SELECT id, olId,gid,olmd5,gmd5 FROM sync_id_map WHERE olId='{0}'";
        public const String SQL_LOOKUP_ID_PAIR_BY_GID = "SELECT id, olId,gid,olmd5,gmd5 FROM sync_id_map WHERE gid='{0}'";
        public const String SQL_LOOKUP_ID_PAIR = "SELECT id, olId,gid,olmd5,gmd5 FROM sync_id_map WHERE olId='{0}' AND gid='{1}'";

        /// <summary>
        /// The row id is numeric and goes in unquoted.
        /// </summary>
        public const String SQL_DELETE_PAIR = "delete from sync_id_map where id={0}";
        public const string SQL_DELETE_PAIR_BY_OLID = "delete from sync_id_map where olId='{0}'";
        public const string SQL_DELETE_PAIR_BY_GID = "delete from sync_id_map where gid='{0}'";

        /// <summary>
        /// Updates match on gid alone, which the unique constraint keeps to at most one row.
        /// </summary>
        public const String SQL_UPDATE_GMD5 = "update sync_id_map set gmd5='{0}' where gid='{1}'";
        /// <summary>
        /// Matches olid, which SQLite column names treat the same as olId since they are
        /// case-insensitive.
        /// </summary>
        public const String SQL_UPDATE_OLMD5 = "update sync_id_map set olmd5='{0}' where olid='{1}'";
        protected String m_olId;
        protected String m_olmd5;
        protected String m_gid;
        protected String m_gmd5;

        /// <summary>
        /// A pair of ids
        /// </summary>
        /// <param name="id">Id in database</param>
        /// <param name="olId">Outlook calendar id</param>
        /// <param name="gid">Google calendar id</param>
        /// <param name="olmd5">The md5 to tell information changes</param>
        /// <param name="gmd5">The md5 to tell information changes</param>
        public SyncIdPair(long id, String olId, String gid, String olmd5, String gmd5)
            : base(id)//call the constructor of super class
        {
            m_olId = olId;
            m_gid = gid;
            m_olmd5 = olmd5;
            m_gmd5 = gmd5;
        }

        /// <summary>
        /// A pair of ids
        /// </summary>
        /// <param name="olId">Outlook calendar id</param>
        /// <param name="gid">Google calendar id</param>
        /// <param name="olmd5">The md5 to tell information changes</param>
        /// <param name="gmd5">The md5 to tell information changes</param>
        public SyncIdPair(String olId, String gid, String olmd5, String gmd5)
            : base(0)
        {
            m_olId = olId;
            m_gid = gid;
            m_olmd5 = olmd5;
            m_gmd5 = gmd5;
        }

        /// <summary>
        /// Google calendar id
        /// </summary>
        public String gid
        {
            set
            {
                m_gid = value;
            }
            get
            {
                return m_gid;
            }

        }

        /// <summary>
        /// Outlook calendar id
        /// </summary>
        public String olId
        {
            set
            {
                m_olId = value;
            }
            get
            {
                return m_olId;
            }
        }

        /// <summary>
        /// The md5 value
        /// </summary>
        public String gmd5
        {
            set
            {
                m_gmd5 = value;
            }
            get
            {
                return m_gmd5;
            }
        }

        /// <summary>
        /// The md5 value
        /// </summary>
        public String olmd5
        {
            set
            {
                m_olmd5 = value;
            }
            get
            {
                return m_olmd5;
            }
        }

        /// <summary>
        /// Escapes a value for use inside a quoted sql literal.
        /// </summary>
        private static String escape(String value)
        {
            // Doubling each single quote keeps a value inside its quoted literal; null stays null,
            // and String.Format then writes an empty string for it.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// The name of the table
        /// </summary>
        /// <returns></returns>
        public override String table()
        {
            return TABLE;
        }

        /// <summary>
        /// The sql for insert operation.
        /// </summary>
        /// <returns></returns>
        protected override String insertSql()
        {
            return String.Format(SQL_INSERT_ID_PAIR, escape(m_olId), escape(m_gid), escape(m_olmd5), escape(m_gmd5));
        }

        /// <summary>
        /// The sql for update operation
        /// </summary>
        /// <returns></returns>
        protected override String updateSql()
        {
            // An empty update statement; hash changes go through saveGmd5 and saveOlmd5 instead.
            return "";
        }

        /// <summary>
        /// The sql for delete operation
        /// </summary>
        /// <returns></returns>
        protected override String deleteSql()
        {
            // Deletes by the database row id, so this needs a pair that was read back from the
            // table; a pair built without an id carries 0.
            return String.Format(SQL_DELETE_PAIR, m_id);
        }

        /// <summary>
        /// The sql for search operation
        /// </summary>
        /// <returns></returns>
        public override String lookupSql()
        {
            return String.Format(SQL_LOOKUP_ID_PAIR, escape(m_olId), escape(m_gid));
        }

        public override CalObjectFetcher createFetcher()
        {
            return new IDPairFetcher();
        }

        public override LorraNo.Catalog.SingleCalObjectFetcher createSingleFetcher()
        {
            return new SingleIDPairFetcher();
        }

        /// <summary>
        /// Any failure, including a unique-constraint clash on an existing olId or gid, is logged
        /// and not passed on.
        /// </summary>
        public static void addIdPair(String olId, String gid, String olmd5, String gmd5)
        {
            SyncIdPair idPair = new SyncIdPair(olId, gid, olmd5, gmd5);
            try
            {
                using (DBCatalog catalog = CatalogFactory.syncMap())
                {
                    catalog.add(idPair);
                }
            }
            catch (Exception e)
            {
                LorraNo.Helpers.Log.error("addIdPair:" + e.Message);
            }
        }

        /// <summary>
        /// Delete a map entry by outlook id
        /// </summary>
        /// <param name="olId">Outlook id</param>
        public static void deleteByOlId(String olId)
        {
            // Deletes nothing, without error, when no row has this olId.
            String sql = String.Format(SQL_DELETE_PAIR_BY_OLID, escape(olId));
            using (DBCatalog catalog = CatalogFactory.syncMap())
            {
                catalog.execSimple(sql);
            }
        }

        /// <summary>
        /// Delete a map entry by google calendar id
        /// </summary>
        /// <param name="gid">Google calendar id</param>
        public static void deleteByGid(String gid)
        {
            String sql = String.Format(SQL_DELETE_PAIR_BY_GID, escape(gid));
            using (DBCatalog catalog = CatalogFactory.syncMap())
            {
                catalog.execSimple(sql);
            }
        }

        //Query the OutLook id from data base using Google claendar id.
        public static String getOlIdFromGid(String gid)
        {
            IDPairFetcher fetcher = new IDPairFetcher();
            String sql = String.Format(SQL_LOOKUP_ID_PAIR_BY_GID, escape(gid));
            using (DBCatalog catalog = CatalogFactory.syncMap())
            {
                catalog.fetch(fetcher, sql);
            }
            // No row means no mapping; callers get null rather than an exception.
            if (fetcher.count() == 0)
            {
                return null;
            }
            else
            {
                // The unique gid column means at most one row can come back, so index 0 is the
                // only match.
                SyncIdPair obj = (SyncIdPair)fetcher.getCalObject(0);
                return obj.olId;
            }

        }

        public static String getGmd5(String gid)
        {
            IDPairFetcher fetcher = new IDPairFetcher();
            String sql = String.Format(SQL_LOOKUP_ID_PAIR_BY_GID, escape(gid));
            using (DBCatalog catalog = CatalogFactory.syncMap())
            {
                catalog.fetch(fetcher, sql);
            }
            if (fetcher.count() == 0)
            {
                return null;
            }
            else
            {
                var obj = (SyncIdPair)fetcher.getCalObject(0);
                return obj.gmd5;
            }
        }

        /// <summary>
        /// Returns what execSimple reports; if no row has this gid nothing is written, so the pair
        /// must be added first.
        /// </summary>
        public static bool saveGmd5(String gid, String md5)
        {
            String sql = String.Format(SQL_UPDATE_GMD5, escape(md5), escape(gid));
            using (DBCatalog catalog = CatalogFactory.syncMap())
            {
                return catalog.execSimple(sql);
            }

        }

        public static bool saveOlmd5(String olid, String md5)
        {
            String sql = String.Format(SQL_UPDATE_OLMD5, escape(md5), escape(olid));
            using (DBCatalog catalog = CatalogFactory.syncMap())
            {
                return catalog.execSimple(sql);
            }
        }

        /// <summary>
        /// Returns null both when there is no row and, through the binder, never for an empty
        /// stored value.
        /// </summary>
        public static String getOlmd5(String olid)
        {
            IDPairFetcher fetcher = new IDPairFetcher();
            String sql = String.Format(SQL_LOOKUP_ID_PAIR_BY_OLID, escape(olid));
            using (DBCatalog catalog = CatalogFactory.syncMap())
            {
                catalog.fetch(fetcher, sql);
            }
            if (fetcher.count() == 0)
            {
                return null;
            }
            else
            {
                var obj = (SyncIdPair)fetcher.getCalObject(0);
                return obj.olmd5;
            }

        }

        public static String getGidFromOlId(String olId)
        {
            IDPairFetcher fetcher = new IDPairFetcher();
            String sql = String.Format(SQL_LOOKUP_ID_PAIR_BY_OLID, escape(olId));
            using (DBCatalog catalog = CatalogFactory.syncMap())
            {
                catalog.fetch(fetcher, sql);
            }
            if (fetcher.count() == 0)
            {
                return null;
            }
            else
            {
                var obj = (SyncIdPair)fetcher.getCalObject(0);
                return obj.gid;
            }
        }
    }
}
