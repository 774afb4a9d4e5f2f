using Community.CsharpSqlite.SQLiteClient;

namespace LorraNo.Catalog
{
    /// <summary>
    /// interface to process the calobject from the contact selecter
    /// </summary>
    public interface ICalObjectListener
    {
        /// <summary>
        /// Receives each CalObject read; createCalObjectBinder supplies the binder that builds them
        /// from rows.
        /// </summary>
        bool processCalObject(CalObject obj);
        ICalObjectBinder createCalObjectBinder();
    }
}
