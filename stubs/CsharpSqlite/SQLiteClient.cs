// Stand-in for the csharp-sqlite ADO client (Community.CsharpSqlite.SQLiteClient): a thin adapter
// that hands each call on to Mono's Mono.Data.Sqlite.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using M = Mono.Data.Sqlite;

namespace Community.CsharpSqlite.SQLiteClient
{
    public class SqliteConnection
    {
        private const string URI = "uri=file:";
        private M.SqliteConnection m_conn;

        /// <summary>
        /// The client's form, e.g. Version=3,uri=file:C:\data\catalog.db; the file is all that
        /// follows uri=file:.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Milliseconds a statement waits on a locked file before it fails.
        /// </summary>
        public int BusyTimeout { get; set; }

        public void Open()
        {
            int i = ConnectionString.IndexOf(URI, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
                throw new ArgumentException("No " + URI + " in " + ConnectionString);
            // The client opens its file through .NET, which takes backslashes under Mono's
            // IOMAP; native SQLite needs real separators.
            string path = ConnectionString.Substring(i + URI.Length).Replace('\\', Path.DirectorySeparatorChar);
            // Default Timeout=0 turns off Mono's own retrying, so SQLite's busy_timeout decides.
            m_conn = new M.SqliteConnection("Data Source=" + path + ";Default Timeout=0");
            m_conn.Open();
            using (M.SqliteCommand c = m_conn.CreateCommand())
            {
                c.CommandText = "PRAGMA busy_timeout=" + BusyTimeout;
                c.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            if (m_conn != null)
                m_conn.Close();
        }

        public SqliteCommand CreateCommand()
        {
            return new SqliteCommand(m_conn.CreateCommand());
        }
    }

    public class SqliteCommand : IDisposable
    {
        private M.SqliteCommand m_cmd;

        internal SqliteCommand(M.SqliteCommand cmd)
        {
            m_cmd = cmd;
            Parameters = new SqliteParameterCollection(cmd.Parameters);
        }

        public string CommandText
        {
            get { return m_cmd.CommandText; }
            set { m_cmd.CommandText = value; }
        }

        public SqliteParameterCollection Parameters { get; }

        public int ExecuteNonQuery()
        {
            return SqliteExecutionException.Run(m_cmd.ExecuteNonQuery);
        }

        public SqliteDataReader ExecuteReader()
        {
            return new SqliteDataReader(SqliteExecutionException.Run(m_cmd.ExecuteReader));
        }

        /// <summary>
        /// The row id of the last insert on this command's connection.
        /// </summary>
        public long LastInsertRowID()
        {
            using (M.SqliteCommand c = m_cmd.Connection.CreateCommand())
            {
                c.CommandText = "SELECT last_insert_rowid()";
                return (long)c.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            m_cmd.Dispose();
        }
    }

    /// <summary>
    /// Values for named parameters in CommandText, e.g. AddWithValue("@email", email).
    /// </summary>
    public class SqliteParameterCollection
    {
        private M.SqliteParameterCollection m_params;

        internal SqliteParameterCollection(M.SqliteParameterCollection parameters)
        {
            m_params = parameters;
        }

        public void AddWithValue(string name, object value)
        {
            m_params.AddWithValue(name, value);
        }
    }

    /// <summary>
    /// A column reads as the type asked, converted the way SQLite converts it.
    /// </summary>
    public class SqliteDataReader : IDisposable
    {
        private M.SqliteDataReader m_reader;

        internal SqliteDataReader(M.SqliteDataReader reader)
        {
            m_reader = reader;
        }

        public bool Read()
        {
            return SqliteExecutionException.Run(m_reader.Read);
        }

        public bool IsDBNull(int i)
        {
            return m_reader.IsDBNull(i);
        }

        /// <summary>
        /// Text gives its leading number ("42abc" is 42, "abc" is 0), a real is truncated and
        /// NULL is 0.
        /// </summary>
        public long GetInt64(int i)
        {
            object v = m_reader.GetValue(i);
            if (v is string)
            {
                Match m = Regex.Match((string)v, @"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
                long n;
                if (!m.Success)
                    return 0;
                if (long.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    return n;
                return (long)double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (v is double)
                return (long)(double)v;
            return v is DBNull ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A number reads as its text; NULL reads as null.
        /// </summary>
        public string GetString(int i)
        {
            object v = m_reader.GetValue(i);
            return v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            m_reader.Dispose();
        }
    }

    /// <summary>
    /// What a failing statement throws; the inner exception is Mono's SqliteException.
    /// </summary>
    public class SqliteExecutionException : Exception
    {
        public SqliteExecutionException(string message, Exception inner) : base(message, inner)
        {
        }

        internal static T Run<T>(Func<T> statement)
        {
            try
            {
                return statement();
            }
            catch (M.SqliteException e)
            {
                throw new SqliteExecutionException(e.Message, e);
            }
        }
    }
}
