/*
 * A single-row fetcher whose binder builds SyncIdPair objects from sync_id_map rows.
 */
using LorraNo.Helpers;

namespace LorraNo.Catalog
{
    public class SingleIDPairFetcher : SingleCalObjectFetcher
    {
        public override ICalObjectBinder createCalObjectBinder()
        {
            return new IDPairBinder();
        }
    }
}
