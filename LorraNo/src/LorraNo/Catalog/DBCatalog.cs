/*
 * Wraps one SQLite catalog file: it opens the connection, runs raw SQL helpers and stores
 * CalObject records through the objects' own insert, update and delete commands. Reads go through
 * fetch, which binds each row to a CalObject and hands it to a listener that can stop the scan;
 * fetchByBatch repeats this over successive SQL batches. Callers that share the catalog coordinate
 * through the mutex passed to the constructor: acquireLock takes it and begins a transaction, and
 * releaseLock (also run by Dispose) ends the transaction and releases it. open must run before any
 * query, because every helper uses the connection it creates.
 */
using System;
using System.Text;
using System.Threading;
using Community.CsharpSqlite.SQLiteClient;
using LorraNo.Catalog;
using System.IO;
using LorraNo.Helpers;

namespace LorraNo.Catalog
{
    public class DBCatalog:IDisposable
    {
        /// <summary>
        /// Mutex owned by the caller and shared between catalog instances; this class only waits on
        /// it and releases it.
        /// </summary>
        System.Threading.Mutex m_mutex;
        String m_dbfile;

        SqliteConnection m_db;
        /// <summary>
        /// Transaction helper bound to this catalog, used by acquireLock, releaseLock and rollBack.
        /// </summary>
        Transaction tr;

        public DBCatalog(System.Threading.Mutex mutex)
        {
            m_mutex = mutex;
            tr = new Transaction(this);
        }

        /// <summary>
        /// Disposing always calls releaseLock, so a using block around a catalog needs acquireLock
        /// to have run first; ReleaseMutex throws if the calling thread does not own the mutex.
        /// </summary>
        public void Dispose()
        {
            releaseLock();
        }

        public SqliteConnection db { get { return m_db; } }

        /// <summary>
        /// Reads column 0 of the first row as a 64-bit integer and returns at once, so any further
        /// rows are ignored.
        /// </summary>
        public long numberFromQueryString(string sql)
        {
            using (SqliteCommand c = m_db.CreateCommand())
            {
                c.CommandText = sql;
                using (SqliteDataReader reader = c.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return reader.GetInt64(0);
                    }
                }
            }
            // Reached only when the query returns no rows; nextCalObjectId treats any negative
            // value as an empty table.
            return -1;
        }

        /// <summary>
        /// Errors are written to the console and reported as false rather than thrown; DBCreator
        /// relies on this return value.
        /// </summary>
        public bool execSimple(string sql)
        {
            try
            {
                using (SqliteCommand c = m_db.CreateCommand())
                {
                    c.CommandText = sql;
                    c.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception e) { Console.WriteLine(e.Message); }
            return false;
        }

        /// <summary>
        /// Same first-row pattern as numberFromQueryString, returning an empty string when there
        /// are no rows.
        /// </summary>
        public string stringFromQueryString(string sql)
        {
            using (SqliteCommand c = m_db.CreateCommand())
            {
                c.CommandText = sql;
                using (SqliteDataReader reader = c.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return reader.GetString(0);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Closes any existing connection before replacing it, so calling this again only swaps the
        /// connection and does not leak the old one.
        /// </summary>
        public bool reOpen()
        {
            try
            {
                if (m_db != null)
                {
                    m_db.Close();
                }

                m_db = new SqliteConnection();
                // Depends on m_dbfile, so open must have set the path first.
                String str = string.Format("Version=3,uri=file:{0}", m_dbfile);
					
                m_db.ConnectionString = str;
                m_db.BusyTimeout = 10;
                m_db.Open();
                return true;
            }
            catch (Exception ex)
            {
                Log.error("DBCatalog.reOpen():" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Creates the parent directory if it is missing, so SQLite can create the database file in
        /// a fresh location.
        /// </summary>
        public bool open(string dbPath)
        {
            m_dbfile = dbPath;
            FileInfo fi = new FileInfo(dbPath);
            DirectoryInfo di = fi.Directory;
            if (!di.Exists)
                di.Create();
            return reOpen();
        }

        private void close()
        {
            m_db.Close();
        }

        /// <summary>
        /// Next id is one past the current maximum: a maximum of 41 gives 42, and the -1 from an
        /// empty result gives 1.
        /// </summary>
        private long nextCalObjectId(CalObject calObject)
        {
            String tableName = calObject.table();
            String idColumn = calObject.idColumn();

            string sql = String.Format("SELECT MAX ({0}) FROM {1}", idColumn, tableName);
            long maxId = numberFromQueryString(sql);
            return maxId >= 0 ? maxId + 1 : 1;
        }

        /// <summary>
        /// Looks the object up with its own lookup SQL; an object that returns an empty lookup
        /// string is always treated as new.
        /// </summary>
        public bool objectExists(CalObject calObject)
        {
            String s = calObject.lookupSql();
            if (s.Length == 0)
                return false;
            SingleCalObjectFetcher el = calObject.createSingleFetcher();
            try
            {
                fetch(el, s);
                if (!el.objectExists())
                    return false;
                // Copies the stored row's id onto the caller's object, so add returns the existing
                // id for a duplicate instead of inserting again.
                calObject.id = el.getCalObject().id;
                return true;
            }
            catch (Exception e)
            {
                // Logs the stack trace and the failing SQL, then rethrows so the caller still sees
                // the error.
                Log.error("objectExists:" + e.StackTrace);
                Log.info("objectExists:" + s);
                throw;
            }
        }

        /// <summary>
        /// Inserts when no matching row exists, updates an existing row only when the object
        /// reports needsUpdate, and otherwise leaves the database unchanged; a failed insert
        /// throws.
        /// </summary>
        public long add(CalObject calObject)
        {
            using (SqliteCommand command = m_db.CreateCommand())
            {
                if (!objectExists(calObject))
                {
                    if (!calObject.execInsert(command))
                    {
                        Log.error("DbCatalog.add failed");
                        throw new Exception("Failed to add calObject to catalog:");
                    }
                }
                else if (calObject.needsUpdate())
                {
                    update(calObject);
                }
            }
            return calObject.id;
        }

        public bool update(CalObject calObject)
        {
            using( SqliteCommand command = m_db.CreateCommand())
            {
                if( !calObject.execUpdate(command) ){
                    Log.error("DbCatalog.update failed");
                    throw new Exception("Failed to add calObject to catalog:");
                }
            }
            return true;
        }

        public bool remove(CalObject calObject)
        {            
            using (SqliteCommand command = m_db.CreateCommand())
            {
                if (!calObject.execDelete(command))
                {
                    Log.error("DbCatalog.remove failed");
                    throw new Exception("Failed to remove calObject to catalog:");
                }
            }
            return true;
        }

        /// <summary>
        /// Convenience overload that passes a fixed maximum count of 1000000.
        /// </summary>
        public bool fetch(ICalObjectListener el, String sql)
        {
            return fetch(el, sql, 1000000);
        }

        /// <summary>
        /// A new binder is taken from the listener for each call, and each row is bound and handed
        /// over in the order the reader returns it.
        /// </summary>
        public bool fetch(ICalObjectListener el, String sql, long maxCount)
        {
            ICalObjectBinder binder = el.createCalObjectBinder();
            int count = 0;
            using (SqliteCommand command = m_db.CreateCommand())
            {
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        count++;
                        CalObject c = binder.bind2CalObject(reader);
                        // A listener returning false stops the scan early; rows already read still
                        // count toward the result.
                        if (!el.processCalObject(c))
                        {
                            break;
                        }
                    }
                }
            }
            // True when at least one row was read, which fetchByBatch uses as its signal to
            // continue.
            return count > 0;
        }

        /// <summary>
        /// Loops until a batch returns no rows, so the listener's nextBatchSql must move forward
        /// and at some point yield an empty result.
        /// </summary>
        public void fetchByBatch(IBatchCalObjectFetcher el, long maxCount)
        {
            while (true)
            {
                String sql = el.nextBatchSql();
                if (!fetch(el, sql, maxCount))
                {
                    break;
                }
                // Flush runs only after a batch that returned rows; the final empty batch is not
                // flushed.
                el.flush();
            }
        }

        public bool analyze()
        {
            return execSimple("analyze");
        }

        /// <summary>
        /// The mutex is taken before the transaction begins, and releaseLock undoes these steps in
        /// reverse order.
        /// </summary>
        public void acquireLock()
        {
            m_mutex.WaitOne();
            tr.beginTransaction();
        }

        public void releaseLock()
        {
            tr.endTransaction();
            m_mutex.ReleaseMutex();
        }

        public void rollBack()
        {
            tr.rollBack();
        }

    }


}
