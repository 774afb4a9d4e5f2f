/*
 * Builds the database directory path from the local (non-roaming) application-data folder, then
 * the brand's data folder, then a db subfolder, and ends it with a backslash.
 */
using System;
using LorraNo.Helpers;

namespace LorraNo.Catalog
{
    public class DBRootLocator
    {
        public DBRootLocator()
        {
        }

        public String getRootDir()
        {
            // Uses local (non-roaming) application data.
            String localAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return localAppDataDir + "\\" + Brand.getDataFolder() + "\\db\\";
        }
    }
}
