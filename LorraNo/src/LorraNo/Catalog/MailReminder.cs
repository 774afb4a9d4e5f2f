/*
 * Maps rows of the mail_reminder table, each an entry id, an appointment id and a numeric time, to
 * objects and back. The class overrides the CalObject hooks to give the table name, the SQL for
 * insert, update, delete and lookup, and the fetchers. Both fetchers use MailReminderBinder to
 * turn each reader row into a MailReminder. Each SQL text is built with String.Format from the
 * constants below, and string values are quoted through sqlText. Lookup, update and delete find
 * the row by entry_id.
 */
using System;
using System.Linq;
using LorraNo.Helpers;
using Community.CsharpSqlite.SQLiteClient;

namespace LorraNo.Catalog
{
    public class MailReminder : CalObject
    {
        public const String TABLE = "mail_reminder";
        #region statement
        /// <summary>
        /// Placeholders: {0} is the mail entry id and {1} the appointment id, both quoted; {2} is
        /// the time, inserted without quotes as a number.
        /// </summary>
        public const String SQL_INSERT_MAIL_REMINDER
           = "INSERT INTO mail_reminder (entry_id,appt_id,time) "
           + "VALUES('{0}','{1}',{2})";

        public const String SQL_LOOKUP_MAIL_REMINDER
           = "SELECT id, entry_id ,appt_id,time FROM mail_reminder WHERE entry_id='{0}'";

        public const String SQL_DELETE_MAIL_REMINDER
           = "delete FROM mail_reminder WHERE entry_id='{0}'";

        public const String SQL_UPDATE_MAIL_REMINDER
           = "update mail_reminder set appt_id='{0}',time='{1}' WHERE entry_id='{2}'";

        public const String SQL_GET_MAIL_REMINDERS
           = "select id,entry_id,appt_id,time from mail_reminder";

        /// <summary>
        /// The range is half-open: {0} is the inclusive start and {1} the exclusive end, both
        /// numbers.
        /// </summary>
        public const String SQL_GET_MAIL_REMINDERS_BY_TIME
           = "select id,entry_id,appt_id,time from mail_reminder where time>={0} AND time<{1}";

        #endregion
        protected String m_mailId;
        protected String m_apptId = "";
        protected long m_time;

        /// <summary>
        /// id is the database row id; the three-argument constructor passes 0 for a reminder that
        /// is not yet stored.
        /// </summary>
        public MailReminder(long id, string mailId, string apptId, long time)
            : base(id)
        {
            m_mailId = mailId;
            m_apptId = apptId;
            m_time = time;
        }

        public MailReminder(string mailId, string apptId, long time)
            : this(0, mailId, apptId, time)
        {
        }

        public override string table() { return TABLE; }

        #region properties

        public String mailId
        {
            get { return m_mailId; }
            set { m_mailId = value; }
        }
        public String apptId
        {
            get { return m_apptId; }
            set { m_apptId = value; }
        }

        public long time
        {
            get { return m_time; }
            set { m_time = value; }
        }
        #endregion

        /// <summary>
        /// Doubles each single quote so the value can sit inside '...' in the SQL text, e.g. O'Neil
        /// becomes O''Neil; null becomes the empty string.
        /// </summary>
        private static String sqlText(String value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Joins the entry id, appointment id and time with commas, e.g. "abc,def,1234".
        /// </summary>
        public String toSourceString()
        {
            return m_mailId + ","
                + m_apptId + ","
                + m_time;
        }

        protected override String insertSql()
        {
            return String.Format(SQL_INSERT_MAIL_REMINDER,
                sqlText(m_mailId), sqlText(m_apptId), m_time);
        }

        protected override string updateSql()
        {
            // The arguments follow the template's order: appointment id and time in the SET
            // clause, then the entry id in the WHERE clause.
            return String.Format(SQL_UPDATE_MAIL_REMINDER,
                sqlText(m_apptId), m_time, sqlText(m_mailId));
        }

        protected override string deleteSql()
        {
            return String.Format(SQL_DELETE_MAIL_REMINDER, sqlText(m_mailId));
        }

        public override string lookupSql()
        {
            return String.Format(SQL_LOOKUP_MAIL_REMINDER, sqlText(m_mailId));
        }

        public override CalObjectFetcher createFetcher()
        {
            return new MailReminderFetcher();
        }

        public override SingleCalObjectFetcher createSingleFetcher()
        {
            return new SingleMailReminderFetcher();
        }

        /// <summary>
        /// Splits on newlines, taking the entry id from the first line and the time from the
        /// second, and leaves the appointment id empty; e.g. "abc\n1234" gives entry id abc and
        /// time 1234. A missing second line or a non-numeric time is logged and gives null.
        /// </summary>
        public static MailReminder fromString(String str)
        {
            String[] parts = str.Split('\n');
            MailReminder reminder;
            try
            {
                long time = long.Parse(parts[1]);
                reminder = new MailReminder(parts[0], "", time);
            }
            catch (Exception e)
            {
                Log.error("MailReminder.fromString:" + e.Message);
                return null;
            }
            return reminder;
        }
    }

    public class MailReminderBinder : ICalObjectBinder
    {
        /// <summary>
        /// Reads the columns in the order the SELECT statements list them: id, entry_id, appt_id,
        /// time.
        /// </summary>
        public override CalObject bind2CalObject(SqliteDataReader reader)
        {
            long id = reader.GetInt64(0);
            String mailId = getString(reader, 1);
            String apptId = getString(reader, 2);
            long time = reader.GetInt64(3);
            return new MailReminder(id, mailId, apptId, time);
        }
    }

    public class MailReminderFetcher : CalObjectFetcher
    {
        public override ICalObjectBinder createCalObjectBinder()
        {
            return new MailReminderBinder();
        }
    }

    public class SingleMailReminderFetcher : SingleCalObjectFetcher
    {
        public override ICalObjectBinder createCalObjectBinder()
        {
            return new MailReminderBinder();
        }
    }
}
