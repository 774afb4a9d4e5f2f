/*
 * Represents one row of a two-column link table as a CalObject, for example a contact linked to an
 * event. It builds the SQL to insert the row or to look it up by both ids. The caller supplies the
 * table and column names, so one class serves any link table of this shape. Each nested fetcher
 * returns a RelationBinder built from the same table and column names, and that binder turns each
 * row of the lookup query back into a Relation.
 */
using Community.CsharpSqlite.SQLiteClient;

namespace LorraNo.Catalog
{
    public class Relation : CalObject
    {
        /// <summary>
        /// attributes to be bound to cal object
        /// </summary>
        public const string REL_CONTACT_EVENT = "contact2event";
        public const string COL_EVENT_ID = "event_id";
        public const string COL_RECURRING_ID = "recurring_id";
        public const string COL_CONTACT_ID = "contact_id";


        /// <summary>
        /// sql statements
        /// </summary>
        public const string SQL_INSERT_RELATION = "INSERT INTO '{0}' ('{1}','{2}') VALUES({3},{4})";
        /// <summary>
        /// Selects the row id followed by both id columns. RelationBinder reads the columns in
        /// exactly this order, so changing it breaks binding.
        /// </summary>
        public const string SQL_LOOKUP_RELATION = "SELECT id, {0},{1} FROM {2} WHERE {3}={4} AND {5}={6}";

        
        /// <summary>
        /// m_idName1 with m_id1, and m_idName2 with m_id2, are column name and value pairs. Both
        /// SQL builders keep each name matched with its own value.
        /// </summary>
        protected string m_table;
        protected string m_idName1;
        protected long m_id1;
        protected string m_idName2;
        protected long m_id2;

        public Relation(long id, string rTable, string idName1, long id1, string idName2, long id2) : base(id) 
        {
            m_table = rTable;
            m_idName1 = idName1;
            m_id1 = id1;
            m_idName2 = idName2;
            m_id2 = id2;
        }

        /// <summary>
        /// Passes 0 as the row id to the base class, for a relation known only by its two ids.
        /// </summary>
        public Relation(string rTable, string idName1, long id1, string idName2, long id2)
            : base(0)
        {
            m_table = rTable;
            m_idName1 = idName1;
            m_id1 = id1;
            m_idName2 = idName2;
            m_id2 = id2;
        }


        public override string table() 
        {
            return m_table;
        }

        /// <summary>
        /// With table contact2event, idName1 contact_id and id1 5, and idName2 event_id and id2 9,
        /// this gives INSERT INTO 'contact2event' ('contact_id','event_id') VALUES(5,9). The ids go
        /// in as unquoted numbers.
        /// </summary>
        protected override string insertSql() 
        {
            return string.Format(SQL_INSERT_RELATION,m_table, m_idName1,m_idName2,m_id1,m_id2);
        }

        protected override string updateSql() 
        {
            return "";
        }

        protected override string deleteSql() 
        {
            return "";
        }

        /// <summary>
        /// Used to find the relation row by both of its ids
        /// </summary>		
        public override string lookupSql() 
        {
            // The same example gives SELECT id, contact_id,event_id FROM contact2event WHERE
            // contact_id=5 AND event_id=9. Unlike the insert, the table name here is not quoted.
            return string.Format(SQL_LOOKUP_RELATION, m_idName1, m_idName2, m_table, m_idName1, m_id1, m_idName2, m_id2 );
        }


        public override CalObjectFetcher createFetcher() 
        {
            return new RelationFetcher(m_table, m_idName1, m_idName2);
        }

        public override SingleCalObjectFetcher createSingleFetcher()
        {
            return new SingleRelationFetcher(m_table, m_idName1, m_idName2);
        }


        /// <summary>
        /// Binds relation table
        /// </summary>
        public class RelationBinder : ICalObjectBinder 
        {
            protected string m_table;
            protected string m_idName1;
            protected string m_idName2;

            public RelationBinder(string table, string idName1, string idName2) {
                m_table = table;
                m_idName1 = idName1;
                m_idName2 = idName2;
            }


            /// <summary>
            /// Reads columns 0, 1 and 2 as 64-bit integers, so the reader must come from a query
            /// shaped like lookupSql. The column names stored in the binder label the ids in the
            /// new Relation.
            /// </summary>
            public override CalObject bind2CalObject(SqliteDataReader reader) 
            {
                 long id = reader.GetInt64(0);
                 long id1 = reader.GetInt64(1) ;
                 long id2 = reader.GetInt64(2);
                 return new Relation(id, m_table, m_idName1, id1, m_idName2, id2 );
            }
        }
        
        public class RelationFetcher : CalObjectFetcher 
        {
		    protected string m_table;
		    protected string m_idName1;
		    protected string m_idName2;

		    public RelationFetcher(string table, string idName1, string idName2) {
			    m_table = table;
			    m_idName1 = idName1;
			    m_idName2 = idName2;
		    }

		    public override ICalObjectBinder createCalObjectBinder() 
            {
			    return new RelationBinder(m_table, m_idName1, m_idName2);
		    }
	    }


        public class SingleRelationFetcher : SingleCalObjectFetcher
        {
            protected string m_table;
            protected string m_idName1;
            protected string m_idName2;

            public SingleRelationFetcher(string table, string idName1, string idName2)
            {
                m_table = table;
                m_idName1 = idName1;
                m_idName2 = idName2;
            }

            public override ICalObjectBinder createCalObjectBinder()
            {
                return new RelationBinder(m_table, m_idName1, m_idName2);
            }
        }


    }
}
