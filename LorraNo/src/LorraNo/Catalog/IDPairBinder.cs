using System;
using Community.CsharpSqlite.SQLiteClient;

namespace LorraNo.Catalog
{
    /// <summary>
    /// Binds a row of the sync id map table to a SyncIdPair.
    /// </summary>
    public class IDPairBinder : ICalObjectBinder
    {
        /// <summary>
        /// Columns are read by position, so the order must match the SELECT lists in SyncIdPair:
        /// id, olId, gid, olmd5, gmd5.
        /// </summary>
        public override CalObject bind2CalObject(SqliteDataReader reader)
        {
            long id = reader.GetInt64(0);
            // GetString is called directly here, not the null-tolerant helper, so a NULL column is
            // not turned into an empty string.
            String olId = reader.GetString(1);
            String gid = reader.GetString(2);
            String olmd5 = reader.GetString(3);
            String gmd5 = reader.GetString(4);
            return new SyncIdPair(id, olId, gid, olmd5, gmd5);
        }
    }
}
