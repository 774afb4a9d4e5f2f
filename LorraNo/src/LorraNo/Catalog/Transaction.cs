/*
 * Wraps one SQLite transaction on a catalog's connection. beginTransaction sends BEGIN, and
 * endTransaction then sends COMMIT, or ROLLBACK if rollBack was called in between. Each statement
 * is tried up to RETRY times, with a 100 ms pause after every failed attempt, and only the last
 * failure is logged. A BEGIN that never succeeds leaves the object outside a transaction, so the
 * matching end call does nothing.
 */
using System;
using System.Threading;
using Community.CsharpSqlite.SQLiteClient;
using LorraNo.Helpers;

namespace LorraNo.Catalog
{
    public class Transaction
    {
        /// <summary>
        /// Number of attempts per statement: with 3, a statement that keeps failing is tried three
        /// times and waits 300 ms in all.
        /// </summary>
        private const int RETRY = 3;

        private DBCatalog m_catalog;
        /// <summary>
        /// Set only by rollBack and not cleared here, so once it is set the end of this transaction
        /// is always ROLLBACK.
        /// </summary>
        private bool m_rollback;
        /// <summary>
        /// Becomes true only after BEGIN has run without an exception.
        /// </summary>
        private bool m_inTransaction;

        internal Transaction(DBCatalog catalog)
        {
            m_catalog = catalog;
        }

        public void beginTransaction()
        {
            for (int i = 0; i < RETRY; i++)
            {
                try
                {
                    using (SqliteCommand cmd = m_catalog.db.CreateCommand())
                    {
                        cmd.CommandText = "BEGIN";
                        cmd.ExecuteNonQuery();
                        m_inTransaction = true;
                        // Leaving the loop here also skips the pause, so a successful BEGIN
                        // returns at once.
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Earlier failures are retried without logging; only the final attempt's error
                    // is written.
                    if (i == RETRY - 1)
                    {
                        Log.error("beginTransaction():" + e.Message);
                        Log.error("beginTransaction():" + e.StackTrace);
                    }
                }
                Thread.Sleep(100);
            }
        }

        public void endTransaction()
        {
            // If BEGIN never succeeded there is nothing to commit or roll back, so no statement is
            // sent. A busy database is waited for as in beginTransaction.
            if (!m_inTransaction)
                return;
            for (int i = 0; i < RETRY; i++)
            {
                try
                {
                    using (SqliteCommand cmd = m_catalog.db.CreateCommand())
                    {
                        cmd.CommandText = m_rollback ? "ROLLBACK" : "COMMIT";
                        cmd.ExecuteNonQuery();
                        return;
                    }
                }
                catch (Exception e)
                {
                    if (i == RETRY - 1)
                    {
                        Log.error("endTransaction():" + e.Message);
                        Log.error("endTransaction(): in transaction?" + m_inTransaction);
                        Log.error("beginTransaction():" + e.StackTrace);
                    }
                }
                Thread.Sleep(100);
            }
        }

        public void rollBack()
        {
            m_rollback = true;
        }
    }
}
