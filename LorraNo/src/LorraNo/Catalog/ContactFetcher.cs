/*
 * Turns rows of contact queries into Contact objects. The list fetcher and the single-row fetcher
 * both return a new ContactBinder from createCalObjectBinder, so both read the same columns the
 * same way.
 */
using System;
using Community.CsharpSqlite.SQLiteClient;

namespace LorraNo.Catalog
{
    public class ContactBinder : ICalObjectBinder
    {
        /// <summary>
        /// Column order must match Contact.SQL_GET_CONTACT: id, email, gmail, fname, lname,
        /// share_to, share_from, last_note.
        /// </summary>
        public override CalObject bind2CalObject(SqliteDataReader reader)
        {
            Contact c = new Contact(reader.GetInt64(0), getString(reader, 1), getString(reader, 2),
                getString(reader, 3), getString(reader, 4));
            // Both share columns are cast straight to Contact.ShareState. A stored number that
            // matches no named value still gives an enum holding that number, with no error.
            c.sharedTo = (Contact.ShareState)reader.GetInt64(5);
            c.sharedFrom = (Contact.ShareState)reader.GetInt64(6);
            c.lastNote = reader.GetInt64(7);
            return c;
        }
    }

    public class ContactFetcher : CalObjectFetcher
    {
        public override ICalObjectBinder createCalObjectBinder()
        {
            return new ContactBinder();
        }
    }

    public class SingleContactFetcher : SingleCalObjectFetcher
    {
        public override ICalObjectBinder createCalObjectBinder()
        {
            return new ContactBinder();
        }
    }
}
