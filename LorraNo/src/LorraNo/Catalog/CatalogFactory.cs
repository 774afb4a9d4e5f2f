using System;
using LorraNo.Helpers;

namespace LorraNo.Catalog
{
    /// <summary>
    /// Hands out the two catalogs, each opened (and created) once and kept open. Every caller
    /// disposes what it gets, which releases the lock, so the catalog is locked before it is handed
    /// out.
    /// </summary>
    public class CatalogFactory
    {
        private static DBCatalog s_catalog;
        private static DBCatalog s_syncMap;
        private static readonly object s_openLock = new object();

        public static DBCatalog catalog()
        {
            return lockedCatalog(ref s_catalog, "catalog");
        }

        public static DBCatalog syncMap()
        {
            return lockedCatalog(ref s_syncMap, "sync_map");
        }

        private static DBCatalog lockedCatalog(ref DBCatalog catalog, String name)
        {
            lock (s_openLock)
            {
                if (catalog == null)
                {
                    CatalogKey key = new CatalogKey(name);
                    String path = new DBRootLocator().getRootDir() + key.toRelativePath();
                    DBCatalog opened = new DBCatalog(key.getLock());
                    if (!opened.open(path))
                    {
                        throw new Exception("Cannot open catalog " + path);
                    }
                    new DBCreator(opened, key).createDB(path);
                    catalog = opened;
                }
            }
            catalog.acquireLock();
            return catalog;
        }
    }
}
