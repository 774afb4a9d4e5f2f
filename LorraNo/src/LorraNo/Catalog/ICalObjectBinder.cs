/*
 * Base for classes that turn the current row of a SqliteDataReader into a CalObject. Its getString
 * helper returns an empty string for SQL NULL, and also when the read throws, after logging the
 * message and stack trace.
 */
using System;
using System.Text;
using Community.CsharpSqlite.SQLiteClient;

using LorraNo.Helpers;

namespace LorraNo.Catalog
{
    public abstract class ICalObjectBinder
    {
        public abstract CalObject bind2CalObject(SqliteDataReader reader);

        public ICalObjectBinder()
        {
        }

        protected String getString(SqliteDataReader reader, int index)
        {
            try
            {
                if (!reader.IsDBNull(index))
                {
                    return reader.GetString(index);
                }
            }
            catch (Exception e)
            {
                Log.error("ICalObjectBinder::getString:" + e.Message);
                Log.error("ICalObjectBinder::getString:" + e.StackTrace);
            }
            return "";
        }
    }
}
