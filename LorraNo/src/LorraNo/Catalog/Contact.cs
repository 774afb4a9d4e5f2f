/*
 * Represents rows of the contact table as Contact objects and keeps the SQL text that reads and
 * writes them, filled in by String.Format. The CalObject overrides supply insert, update, delete
 * and lookup statements plus fetchers. Static helpers either open a DBCatalog from CatalogFactory
 * or reuse a caller's, then find contacts by address or store new ones. Names arrive as one
 * display string, and parseName splits them into first and last parts. Sharing is tracked in the
 * integer share_to and share_from columns, whose values mirror ShareState and appear as literals
 * in the queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Community.CsharpSqlite.SQLiteClient;


namespace LorraNo.Catalog
{
    public class Contact : CalObject
    {
        public const String TABLE = "contact";
        /// <summary>
        /// Every select template here returns the same eight columns, id through last_note, in this
        /// order.
        /// </summary>
        public const String SQL_GET_CONTACT =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact";

        /*  {0}=email {1}=gmail {2}=fname {3}=lname */
        public const String SQL_INSERT_CONTACT =
            "INSERT INTO contact(email,gmail,fname,lname) values ('{0}','{1}','{2}','{3}')";

        /// <summary>
        /// {0} is the numeric id and is not quoted.
        /// </summary>
        public const String SQL_DELETE_CONTACT =
            "DELETE FROM contact WHERE id= {0}";

        /* update the email for a given row */
        public const String SQL_UPDATE_CONTACT =
            "UPDATE contact SET email='{0}',gmail='{1}',fname='{2}',lname='{3}',last_note={4}  WHERE id= {5}";

        /* One of the two match make up a lookup */
        public const String SQL_LOOKUP_CONTACT =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE contact.email='{0}' OR contact.gmail='{1}'";

        /// <summary>
        /// Moves share_to to 2 (markedToShare) only from 0 or -1, so a contact already shared (1)
        /// or already marked (2) is left as is.
        /// </summary>
        public const String SQL_MARK_SHARED =
         "UPDATE contact SET  share_to=2 WHERE contact.email='{0}' AND share_to<=0";

        /// <summary>
        /// Moves share_to to -1 (markedUnshare) from any nonzero state, for example shared 1 or
        /// markedToShare 2; contacts never shared stay at 0.
        /// </summary>
        public const String SQL_MARK_UNSHARED =
         "UPDATE contact SET share_to=-1 WHERE contact.email='{0}' AND share_to!=0";

        /* locate a contact with a gmail address */
        public const String SQL_LOOKUP_CONTACT_BY_GMAIL =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE contact.email='{0}' OR contact.gmail='{1}'";

        /// <summary>
        /// Contacts waiting to be shared, share_to 2.
        /// </summary>
        public const String SQL_GET_CONTACT_MARKED_SHARETO =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE share_to=2";

        /// <summary>
        /// Contacts waiting to be unshared, share_to -1.
        /// </summary>
        public const String SQL_GET_CONTACT_MARKED_UNSHARETO =
         "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE share_to=-1";

        /// <summary>
        /// Contacts already shared, share_to 1.
        /// </summary>
        public const String SQL_GET_CONTACT_SHARETO =
         "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE share_to=1";

        /* all satisfying id's greater than {0} */

        public const String SQL_BATCH_GET_CONTACT =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE ID>{0}";

        /* fname begins with */
        public const String SQL_MATCH_FIRST_NAME =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE fname like '{0}%' ORDER BY fname";

        public const String SQL_MATCH_LAST_NAME =
        "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE lname like '{0}%' ORDER BY lname";

        /* email begins with */
        public const String SQL_MATCH_EMAIL =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE email like '{0}%' ORDER by email";

        /// <summary>
        /// Every contact whose gmail differs from the 'none' default set on m_gmail.
        /// </summary>
        public const String SQL_MATCH_GMAIL =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE gmail!='none'";

        /// <summary>
        /// Contacts marked to share that have no gmail address yet.
        /// </summary>
        public const String SQL_GET_CONTACT_NO_GMAIL =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE contact.gmail='none' AND contact.share_to=2";

        /* get all contacts to which we intend to share  */
        public const String SQL_GET_CONTACT_INTENDED_SHARE =
            "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE contact.share_to!=0";

        /// <summary>
        /// Matched on the email column; {0} is the new gmail value.
        /// </summary>
        public const String SQL_UPDATE_CONTACT_GMAIL =
            "UPDATE contact SET gmail='{0}' WHERE email= '{1}'";

        /// <summary>
        /// Stores the gmail address and marks the contact to share in one statement.
        /// </summary>
        public const String SQL_UPDATE_CONTACT_GMAIL_SHARE_TO =
            "UPDATE contact SET gmail='{0}', share_to=2  WHERE email= '{1}'";

        /* update share from state [0|1] */
        public const String SQL_UPDATE_SHARE_FROM =
            "UPDATE contact SET share_from={0} WHERE email= '{1}'";

        /// <summary>
        /// {0} is the integer value of a ShareState.
        /// </summary>
        public const String SQL_UPDATE_SHARE_TO =
            "UPDATE contact SET share_to={0} WHERE email= '{1}'";

        /// <summary>
        /// These numbers are what the share_to and share_from columns hold, and they are written as
        /// literals in the templates above, so changing one breaks those queries.
        /// </summary>
        public enum ShareState
        {
            noShare = 0,
            shared = 1,
            markedToShare = 2,
            markedUnshare = -1
        };

        private String m_email;
        /// <summary>
        /// Starts as the literal 'none', which the gmail queries test for to mean no gmail address.
        /// </summary>
        private String m_gmail = "none";
        private String m_fname;
        private String m_lname;
        private ShareState m_sharedTo;
        private ShareState m_sharedFrom;
        private long m_lastNote;
        /// <summary>
        /// Written out as the last field of toSourceString.
        /// </summary>
        private Boolean m_required;

        /// <summary>
        /// A null email stays null. With a null display name, parseName returns at once and both
        /// name fields stay unset.
        /// </summary>
        public Contact(long id, String email, String displayName)
            : base(id)
        {
            m_email = email == null ? null : email.ToLower();
            parseName(displayName);

        }
        /// <summary>
        /// Passes 0 as the id.
        /// </summary>
        public Contact(String email, String displayName) : this(0, email, displayName)
	    {
	    }
	
        public Contact(String email, String fname, String lname) : this(0, email, fname, lname)
	    {
	    }
	
        /// <summary>
        /// Unlike the display-name constructor, this one needs a non-null email, because it
        /// lowercases email without a check.
        /// </summary>
        public Contact(long id, String email, String fname, String lname) : base(id)
	    {
		    m_email = email.ToLower();
		    m_fname = fname;
            m_lname = lname;
	    }
	    /// <summary>
	    /// gmail must not be null; it is lowercased like email.
	    /// </summary>
	    public Contact(long id, String email, String gmail, String fname, String lname) : this(id,email,fname,lname)
	    {
            m_gmail = gmail.ToLower();
	    }

        public void setName(String name)
		{
			parseName(name);
		}

	    public String getName()
	    {
		    if ( m_fname.Length==0 && m_lname.Length == 0 )
            {
                String[] arr = m_email.Split('@');
                return arr[0];
            }
		    return m_fname+ " " +m_lname;
	    }
        
        public override Boolean needsUpdate ()
        {
            if ( m_fname.Contains("@") || m_lname.Contains("@") ||
                m_fname.Equals(m_email) || m_lname.Equals(m_email))
                return false;
            else
                return true;
        }
        /// <summary>
        /// Strips at most one leading and one trailing single quote, then picks a format. With a
        /// comma the text is read as "last, first": "'Doe, John, Jr'" gives lname "Doe" and fname
        /// "John Jr". Without a comma, the first space-separated word is the first name and the
        /// rest is the last name: "Mary Ann Smith" gives fname "Mary" and lname "Ann Smith", and a
        /// single word gives an empty last name.
        /// </summary>
        private void parseName(String displayName)
        {
            if (displayName == null)
            {
                return;
            }
            // remove all the crud around the name 
            if (displayName.StartsWith("'"))
            {
                displayName = displayName.Substring(1);
            }
            if (displayName.EndsWith("'"))
            {
                displayName = displayName.Substring(0, displayName.Length - 1);
            }
            if (displayName.Contains(","))
            {
                String[] parsed1 = displayName.Split(',');
                // The last-name piece is kept untrimmed.
                m_lname = parsed1[0];
                m_fname = "";
                // Extra comma pieces join with spaces; the spaces after the commas are dropped.
                for (int j = 1; j < parsed1.Length; j++)
                {
                    m_fname += parsed1[j].Trim();
                    if (j < parsed1.Length - 1)
                    {
                        m_fname += " ";
                    }
                }
                return;
            }
            // Consecutive spaces produce empty words, so "A  B" yields lname " B".
            String[] array = displayName.Split(' ');
            m_fname = array[0];
            m_lname = "";
            for (int j = 1; j < array.Length; j++)
            {
                m_lname += array[j];
                if (j < array.Length - 1)
                {
                    m_lname += " ";
                }
            }
            return;
        }
        /// <summary>
        /// Setting lowercases the value, so a null value throws.
        /// </summary>
        public String email
	    {
		    get { return m_email;}
		    set { m_email = value.ToLower();}
	 
	    }

        /// <summary>
        /// Setting lowercases the value, so a null value throws.
        /// </summary>
        public String gmail
        {
            get { return m_gmail; }
            set { m_gmail = value.ToLower(); }

        }

        public String fname
	    {
		    get { return m_fname;}
		    set { m_fname = value;}
	 
	    }
        public String lname
	    {
		    get { return m_lname;}
		    set { m_lname = value;}
	 
	    }

        public ShareState sharedTo
	    {
		    get { return m_sharedTo;}
		    set { m_sharedTo = value;}
	 
	    }
        public ShareState sharedFrom
	    {
		    get { return m_sharedFrom;}
		    set { m_sharedFrom = value;}
	 
	    }

        public long lastNote
	    {
		    get { return m_lastNote;}
		    set { m_lastNote = value;}
	 
	    }
        public override String table()
        {
            return TABLE;
        }
        public override CalObjectFetcher createFetcher()
        {
            return new ContactFetcher();
        }
        public override SingleCalObjectFetcher createSingleFetcher()
        {
            return new SingleContactFetcher();
        }
        /// <summary>
        /// Runs no command and reports success.
        /// </summary>
        public override Boolean deleteRelations(SqliteCommand cmd)
        {
            return true;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; "O'Neil"
        /// becomes "O''Neil". Null is returned as null.
        /// </summary>
        private static String sqlQuote(String value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Email and gmail go through sqlQuote, and names go through the inherited normalize.
        /// share_to, share_from and last_note are not listed, so they take the table's default
        /// values.
        /// </summary>
        protected override String insertSql()
        {
            return String.Format(SQL_INSERT_CONTACT,
                sqlQuote(m_email), sqlQuote(m_gmail), normalize(m_fname),  normalize(m_lname));
        }
        protected override String deleteSql()
        {
            return String.Format(SQL_DELETE_CONTACT, m_id);
        }
        /// <summary>
        /// Rewrites the address, names and last_note for row m_id. The share columns are left alone
        /// and change only through the share templates.
        /// </summary>
        protected override String updateSql()
        {
            return String.Format(SQL_UPDATE_CONTACT,
               sqlQuote(m_email), sqlQuote(m_gmail), normalize(m_fname), normalize(m_lname),m_lastNote,m_id);		
        }
        /// <summary>
        /// The email fills both placeholders, so a row matches when either its email or its gmail
        /// equals this contact's email.
        /// </summary>
        public override String lookupSql()
        {
            return String.Format(SQL_LOOKUP_CONTACT, sqlQuote(m_email), sqlQuote(m_email));		
        }

        // static 
        public static Contact fromEmail(String email)
        {
            ContactFetcher fetcher = new ContactFetcher();
            String sql = String.Format(SQL_LOOKUP_CONTACT, sqlQuote(email), sqlQuote(email));
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                catalog.fetch(fetcher, sql);
            }
            if (fetcher.count() > 0)
            {

                return fetcher.getCalObject(0) as Contact;
            }

            return null;
        }

        /// <summary>
        /// Runs the same lookup on the caller's catalog, which it neither opens nor disposes. This
        /// lets it run inside a scope the caller already holds, as getContact does.
        /// </summary>
        public static Contact fromEmailNoLock(DBCatalog catalog,  String email)
        {
            ContactFetcher fetcher = new ContactFetcher();
            String sql = String.Format(SQL_LOOKUP_CONTACT, sqlQuote(email), sqlQuote(email));
            catalog.fetch(fetcher, sql);
            if (fetcher.count() > 0)
            {

                return fetcher.getCalObject(0) as Contact;
            }

            return null;
        }



        public String toSourceString()
        {
            StringBuilder sb = new StringBuilder(100);
            // source
            sb.Append(m_email);
            sb.Append(",");
            // gmail 
            sb.Append(m_gmail);
            sb.Append(",");
            // first name 
            sb.Append(m_fname.Length == 0 ? "#None#" : m_fname);
            sb.Append(",");
            // last name 
            sb.Append(m_lname.Length == 0 ? "#None#" : m_lname);
            sb.Append(",");
            // sharedTo and sharedFrom
            sb.Append((int)m_sharedTo);
            sb.Append(",");
            sb.Append(m_sharedFrom > 0 ? true : false);
            sb.Append(",");
            // required contact
            sb.Append(m_required);
            sb.Append("\n");
            return sb.ToString();
        }


        /// <summary>
        /// Empty input returns true without opening a catalog. Otherwise every contact not already
        /// present is added within one catalog scope. The result turns false if any add returns 0,
        /// while an exception is only logged and the loop moves on.
        /// </summary>
        public static Boolean commitContacts(Dictionary<String, Contact> contacts)
        {
            if (contacts.Count == 0)
            {
                return true;
            }
            Boolean okay = true;
            using ( DBCatalog catalog = CatalogFactory.catalog())
            {
                foreach (Contact c in contacts.Values)
                {
                    try
                    {
                        if (catalog.objectExists(c))
                        {
                            continue;
                        }
                        if (catalog.add(c) == 0)
                        {
                            okay = false;
                        }
                    }
                    catch (Exception exc)
                    {
                        Helpers.Log.error("commitContacts:" + exc.Message);
                    }
                }
            }
            return okay;
        }


        /*
         * We have a sender email. Search the contact list for
         * that email. If we find it, return it, else add it 
         * to the contact list and return it. 
         */
        public static Contact getContact(String senderEmail, String senderName, Boolean addIfNotExisting)
        {
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                Contact contact = fromEmailNoLock(catalog, senderEmail);
                if (contact != null)
                {
                    // they are different 
                    String name = contact.getName().ToLower();
                    // The stored name is replaced only when the sender name is new and is not just
                    // the address. For example, a contact named "ann" from her address is renamed
                    // to "Ann Lee" and written back at once.
                    if (!senderName.ToLower().Equals(name) &&
                       !senderName.ToLower().Equals(senderEmail.ToLower()))
                    {
                        contact.setName(senderName);
                        catalog.update(contact);
                    }
                    return contact;
                }
                // The new contact is returned whether or not it was stored. It is added only when
                // asked and when the address passes isValidEmail, and a failed add is only logged.
                contact = new Contact(senderEmail, senderName);
                try
                {
                    if (addIfNotExisting &&
                        LorraNo.Helpers.Utils.isValidEmail(senderEmail))
                    {
                        catalog.add(contact);
                    }
                }
                catch (Exception exc)
                {
                    Helpers.Log.error("Contact::getContact:" + exc.Message);
                }
                return contact;
            }
        }
    }
}
