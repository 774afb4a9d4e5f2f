/*
 * Builds the catalog schema by running each non-empty statement from the key's dbCreationSql list
 * through the catalog, in list order, and stopping with an exception at the first statement that
 * fails.
 */
using System;
using Community.CsharpSqlite.SQLiteClient;
using System.Xml.Serialization;
using LorraNo.Catalog;
using LorraNo.Helpers;

namespace LorraNo.Catalog
{
    class DBCreator
    {
        DBCatalog m_catalog;
        CatalogKey m_key;

        public DBCreator(DBCatalog catalog, CatalogKey key)
        {
            m_catalog = catalog;
            m_key = key;
        }

        public bool createDB(String path)
        {
            foreach (String sql in m_key.dbCreationSql)
            {
                if (sql.Length == 0)
                    continue;
                // Statements that ran before a failure are not undone here; the method either
                // returns true or throws.
                if (!m_catalog.execSimple(sql))
                {
                    throw new Exception("Cannot make table, fix the SQL");
                }
            }
            return true;
        }


    }
}
