/*
 * Keeps key/value settings in a SQLite properties table and reads and writes them through
 * DBCatalog. A Property holds a key and a string value, and its typed accessors parse that string
 * each time they are read. The static getters run the lookup SQL through a SinglePropertyFetcher
 * and return "", 0 or false when the key is absent. The setters build a Property and hand it to
 * catalog.update, which uses the SQL builders overridden here. The gmail password is encrypted on
 * the way in and decrypted by PropertyBinder on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Community.CsharpSqlite.SQLiteClient;
using LorraNo.Helpers;


namespace LorraNo.Catalog {
  public class Property : CalObject {
    // table definition
    public const String TABLE = "properities";
    /// <summary>
    /// Placeholder {0} is unused: insertSql passes m_id as argument 0, so only the key and value
    /// land in the statement.
    /// </summary>
    public const String SQL_INSERT_PROPERTY = "INSERT INTO properties (key,value) VALUES('{1}','{2}')";
    public const String SQL_LOOKUP_PROPERTY = "SELECT key,value FROM properties WHERE key='{0}'";
    public const String SQL_DELETE_PROPERTY = "delete FROM properties WHERE key='{0}'";
    public const String SQL_UPDATE_PROPERTY = "update properties set value='{0}' WHERE key='{1}'";
    public const String SQL_GET_PROPERTIES = "select key,value from properties";
    /// <summary>
    /// {0} takes a list that is already quoted and comma-separated, in the form SETUP_KEYS has,
    /// e.g. 'gmail','gmail_pass'.
    /// </summary>
    public const String SQL_GET_PROPERTIES_BY_KEYS = "select key,value from properties where key in ({0})";

    /// <summary>
    /// Expands to twelve quoted keys, from 'gmail' to 'version'. The last-sync times, current user
    /// and client guid are not among them.
    /// </summary>
    public const String SETUP_KEYS = "'" +
    KEY_GMAIL + "','" +
    KEY_GMAIL_PASSWORD + "','" +
    KEY_USE_LORRANO_CONF + "','" +
    KEY_DIALIN_NUMBER + "','" +
    KEY_CONF_PASSCODE + "','" +
    KEY_AUTO_REMOVE_MAIL_DAYS + "','" +
    KEY_SYNC_GCAL + "','" +
    KEY_SYNC_GCONTACT + "','" +
    KEY_SYNC_GTASK + "','" +
    KEY_AUTO_SHARE + "','" +
    KEY_NOTIFY_SHARE + "','" +
    KEY_VERSION + "'";

    public const String KEY_GMAIL = "gmail";
    public const String KEY_GMAIL_PASSWORD = "gmail_pass";
    public const String KEY_USE_LORRANO_CONF = "use_lorrano_conf";
    public const String KEY_DIALIN_NUMBER = "dialin_number";
    public const String KEY_CONF_PASSCODE = "conf_passcode";
    public const String KEY_AUTO_SHARE = "auto_share";
    public const String KEY_NOTIFY_SHARE = "notify_share";
    public const String KEY_SYNC_GCAL = "sync_gcal";
    public const String KEY_SYNC_GCONTACT = "sync_gcontact";
    public const String KEY_SYNC_GTASK = "sync_gtask";
    public const String KEY_AUTO_REMOVE_MAIL_DAYS = "auto_remove_mail_days";
    public const String KEY_LAST_MAIL_ARCHIVE_TIME = "last_mail_content_sync_time";
    public const String KEY_LAST_MAIL_SYNC_TIME = "last_mail_sync_time";
    public const String KEY_LAST_ADDRESS_TIME = "last_addr_sync_time";
    public const String KEY_VERSION = "version";
    public const String KEY_LAST_GCONTACT_TIME = "last_gconatct_sync_time";
    public const String KEY_CURRENT_USER = "current_user";

    public const string KEY_CLIENT_GUID = "client_guid";

    /// <summary>
    /// The key identifies the row: update, delete and lookup all match on it, not on the id.
    /// </summary>
    protected String m_key;
    protected String m_value;

    public Property(long id,String key, String value): base(id) {
      this.m_key = key;
      this.m_value = value;
    }

    public Property(String key, String value) : this(0, key, value) {
    }

    /// <summary>
    /// Throws from parse when the text has no '=', so callers reading lines must catch it.
    /// </summary>
    public Property(String keyValue) : base(0) {
      this.parse(keyValue);
    }

    private void parse(String keyValue) {
      // Splits at the first '=' only, so a value may itself contain '='. A line without '=' gives
      // one part and is rejected.
      String[] ss = keyValue.Split(new char[] { '=' }, 2);
      if(ss.Length!=2) {
        throw new Exception("Invalid key value pair");
      }
      m_key = ss[0];
      m_value = ss[1];
    }

    public String strValue {
      get {
        return m_value;
      }

      set {
        m_value = value;
      }
    }

    /// <summary>
    /// Parses on every read, and a non-numeric value throws a FormatException up through
    /// getIntProperty.
    /// </summary>
    public int intValue {
      get {
        return Int32.Parse(this.m_value);
      }
    }

    public long longValue {
      get {
        return Int64.Parse(this.m_value);
      }
    }

    /// <summary>
    /// "yes" and "no" match in any case. Anything else goes to Boolean.Parse, so "True" gives true
    /// while "1" throws. A null value throws at ToLower.
    /// </summary>
    public bool boolValue {
      get {
        if ("no".Equals(m_value.ToLower())) {
          return false;
        }
        if ("yes".Equals(m_value.ToLower())) {
          return true;
        }

        return Boolean.Parse(m_value);
      }
    }

    override public String table() {
      return TABLE;
    }

    /// <summary>
    /// Produces the line form that parse and propertyListFromString read back: key "a" with value
    /// "b" gives "a=b\n".
    /// </summary>
    public String toSourceString() {
      return this.m_key + "=" + this.m_value + "\n";
    }

    /// <summary>
    /// Only the gmail password is encrypted before storage. PropertyBinder decrypts it on read, so
    /// m_value always holds plain text in memory.
    /// </summary>
    private String convertedValue() {
      if(KEY_GMAIL_PASSWORD.Equals(this.m_key)) {
        return LorraNo.Helpers.TextEncryptor.encrypt(this.m_value);
      }
      return m_value;
    }

    /// <summary>
    /// Doubles single quotes so the text stays inside the '...' literal: O'Neil becomes O''Neil.
    /// </summary>
    private static String escapeSql(String text) {
      return text == null ? null : text.Replace("'", "''");
    }

    override protected String insertSql() {
      return string.Format(SQL_INSERT_PROPERTY, this.m_id,escapeSql(this.m_key),escapeSql(this.convertedValue()));
    }

    /// <summary>
    /// The argument order is value then key, matching {0} and {1} in the update template.
    /// </summary>
    override protected String updateSql() {
      return String.Format(SQL_UPDATE_PROPERTY, escapeSql(this.convertedValue()), escapeSql(m_key));
    }

    override protected String deleteSql() {
      return String.Format(SQL_DELETE_PROPERTY, escapeSql(m_key));
    }

    override public String lookupSql() {
      return string.Format(SQL_LOOKUP_PROPERTY,escapeSql(this.m_key));
    }

    override public CalObjectFetcher createFetcher(){
      return new PropertyFetcher();
    }

    override public SingleCalObjectFetcher createSingleFetcher(){
      return new SinglePropertyFetcher();
    }

    /// <summary>
    /// Bad lines are logged and dropped rather than failing the whole list. "a=1\nb\nc=x=y\n"
    /// yields a=1 and c with value x=y. The bare "b" and the empty piece after the final newline
    /// are skipped.
    /// </summary>
    public static List<Property> propertyListFromString(String props) {
      List<Property> propList = new List<Property>();
      String[] kvs = props.Split('\n');
      for (int i = 0; i < kvs.Length; i++) {
        try {
          Property p = new Property(kvs[i]);
          propList.Add(p);
        } catch (Exception e) {
          Log.error("propertyListFromString:" + e.Message);
        }
      }

      return propList;
    }

    /*
     * Return null if key cannot be found in table, otherwise return the value
     */
    public static Property getProperty(String key) {
      SinglePropertyFetcher fetcher = new SinglePropertyFetcher();

      String sql = String.Format(SQL_LOOKUP_PROPERTY, escapeSql(key));

      // The catalog is disposed at the end of the using. A failed fetch is only logged, so it
      // looks the same as a missing key and returns null.
      using(DBCatalog catalog= CatalogFactory.catalog()) {
        try {
          catalog.fetch(fetcher,sql);
        }catch(Exception ex) {
          Log.error("Property.getProperty:" + ex.Message + "  sql=" + sql);
          Log.error("Property.getProperty:" + ex.StackTrace);
        }
      }

      if (fetcher.objectExists()) {
        // Takes the first row the fetcher returned.
        return (Property)fetcher.getCalObject(0);
      } else {
        return null;
      }
    }

    /// <summary>
    /// These getters cannot tell an absent key from a stored "", 0 or false.
    /// </summary>
    public static String getStringProperty(String key) {
      Property p = getProperty(key);

      if (p == null) {
        return "";
      } else {
        return p.strValue;
      }
    }

    public static int getIntProperty(String key) {
      Property p = getProperty(key);

      if (p == null) {
        return 0;
      } else {
        return p.intValue;
      }
    }

    public static long getLongProperty(String key) {
      Property p = getProperty(key);

      if (p == null) {
        return 0;
      } else {
        return p.longValue;
      }
    }

    public static bool getBoolProperty(String key) {
      Property p = getProperty(key);

      if (p == null) {
        return false;
      } else {
        return p.boolValue;
      }
    }

    /// <summary>
    /// Any exception from opening the catalog or updating is swallowed and reported as false.
    /// </summary>
    public static bool setProperty(String key, String value) {
      Property p = new Property(key, value);

      try {
        using(DBCatalog catalog=CatalogFactory.catalog()) {
          return catalog.update(p);
        }
      } catch (Exception ) {
      }
      return false;
    }

    #region without lock data base operation

    /// <summary>
    /// The NoLock variants use the caller's open catalog and do not dispose it, so the caller owns
    /// its lifetime.
    /// </summary>
    public static bool setPropertyNoLock(DBCatalog catalog, String key, String value) {
      Property p = new Property(key, value);
      
      try {
        return catalog.update(p);
      } catch (Exception) {
      }
      return false;
    }

    public static Property getPropertyNoLock(DBCatalog catalog, String key) {
      SinglePropertyFetcher fetcher = new SinglePropertyFetcher();

      String sql = String.Format(SQL_LOOKUP_PROPERTY, escapeSql(key));

        // Unlike getProperty, exceptions from the fetch reach the caller here.
        catalog.fetch(fetcher, sql);

      if (fetcher.objectExists()) {
        return (Property)fetcher.getCalObject(0);
      } else {
        return null;
      }
    }

    public static String getStringPropertyNoLock(DBCatalog catalog, String key) {
      Property p = getPropertyNoLock(catalog, key);

      if (p == null) {
        return "";
      } else {
        return p.strValue;
      }
    }

    public static int getIntPropertyNoLock(DBCatalog catalog, String key) {
      Property p = getPropertyNoLock(catalog, key);

      if (p == null) {
        return 0;
      } else {
        return p.intValue;
      }
    }

    public static long getLongPropertyNoLock(DBCatalog catalog, String key) {
      Property p = getPropertyNoLock(catalog, key);

      if (p == null) {
        return 0;
      } else {
        return p.longValue;
      }
    }

    public static bool getBoolPropertyNoLock(DBCatalog catalog, String key) {
      Property p = getPropertyNoLock(catalog, key);

      if (p == null) {
        return false;
      } else {
        return p.boolValue;
      }
    }

    #endregion
  }

  public class PropertyBinder: ICalObjectBinder {
    override public CalObject bind2CalObject(SqliteDataReader reader) {

      String key = getString(reader, 0);
      // Surrounding whitespace is removed before any decryption, so it is not part of the returned
      // value.
      String value = getString(reader, 1).Trim();

      

      if (Property.KEY_GMAIL_PASSWORD.Equals(key)) {
        value = LorraNo.Helpers.TextEncryptor.decrypt(value);
      }

      // The id is always 0 because the lookup selects only key and value.
      return new Property(0,key, value);
    }
  }

  /// <summary>
  /// Used for multi-row reads. Each row becomes a Property through PropertyBinder.
  /// </summary>
  public class PropertyFetcher:CalObjectFetcher {
    public override ICalObjectBinder createCalObjectBinder() {
      return new PropertyBinder();
    }
  }

  /// <summary>
  /// Used for single-key lookups. getProperty reads its first object after checking objectExists.
  /// </summary>
  public class SinglePropertyFetcher : SingleCalObjectFetcher {
    public SinglePropertyFetcher() {
    }

    public override ICalObjectBinder createCalObjectBinder() {
      return new PropertyBinder();
    }
  }
}
