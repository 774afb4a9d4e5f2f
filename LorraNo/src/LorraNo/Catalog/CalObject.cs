/*
 * Base type for catalog records stored in SQLite tables. Each subclass supplies its own table name
 * and its insert, update, delete and lookup SQL. The exec methods run that SQL on a command the
 * caller provides and report the outcome as a bool.
 */
using System;

using Community.CsharpSqlite.SQLiteClient;

namespace LorraNo.Catalog
{
    public abstract class CalObject
    {
        protected long m_id;

        public abstract string table();
        protected abstract string insertSql();
        protected abstract string updateSql();
        protected abstract string deleteSql();
        public abstract string lookupSql();

        public abstract CalObjectFetcher createFetcher();
        public abstract SingleCalObjectFetcher createSingleFetcher();

        public CalObject(long id)
        {
            m_id = id;
        }

        public long id
        {
            get {
                return m_id;
            }
            set {
                m_id = value;
            }
        }

        public string idColumn()
        {
            return "id";
        }

        /// <summary>
        /// The default reports success with nothing to remove. Subclasses that own related rows
        /// override it.
        /// </summary>
        public virtual bool deleteRelations(SqliteCommand cmd)
        {
            return true;
        }

        public virtual bool needsUpdate()
        {
            return true;
        }

        /// <summary>
        /// On success the new row id replaces id. An SQLite execution error is swallowed and gives
        /// false, and id is then left unchanged.
        /// </summary>
        public bool execInsert(SqliteCommand cmd)
        {
            cmd.CommandText = insertSql();
            try
            {
                bool rc = (cmd.ExecuteNonQuery() > 0);
                // This reads the row id through the same command, so it must come straight after
                // the insert it belongs to.
                id = cmd.LastInsertRowID();
                return rc;
            }
            catch (SqliteExecutionException)
            {
            }
            return false;
        }

        public bool execUpdate(SqliteCommand cmd)
        {
            cmd.CommandText = updateSql();
            // Empty update SQL means there is nothing to write and counts as success. Zero
            // affected rows also counts as success here.
            if (cmd.CommandText.Length > 0)
            {
                if (cmd.ExecuteNonQuery() < 0)  return false;
            }
            return true;
        }

        public bool execDelete(SqliteCommand cmd)
        {
            cmd.CommandText = deleteSql();
            if (cmd.CommandText.Length > 0)
            {
                // Unlike execUpdate, a delete must remove at least one row to succeed, so deleting
                // a row that is already gone gives false.
                return (cmd.ExecuteNonQuery() > 0);
            }
            return true;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, for example
        /// O'Neil becomes O''Neil. Null becomes an empty string.
        /// </summary>
        protected string normalize(String str)
        {
            if (str == null) return "";
            return str.Replace("'", "''");
        }
    }
}
