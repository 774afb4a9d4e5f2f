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
            // Uses local (non-roaming) application data despite the variable name.
            String mydocDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            String path = mydocDir + "\\" + Brand.getDataFolder() + "\\db\\";
            return path;
        }
    }
}
