/*
 * Fetcher for one expected row: getCalObject() returns the first collected object and throws when
 * none arrived, while objectExists reports whether any did.
 */
namespace LorraNo.Catalog
{
    public abstract class SingleCalObjectFetcher : CalObjectFetcher
    {
        public SingleCalObjectFetcher() : base()
        {
        }

        public CalObject getCalObject()
        {
            return getCalObject(0);
        }

        public bool objectExists()
        {
            return count() > 0;
        }
    }
}
