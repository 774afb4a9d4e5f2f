/*
 * Returns fixed brand strings; getDataFolder names the folder that Settings places under the
 * user's local application data.
 */
namespace LorraNo.Helpers
{
    public class Brand
    {
        public static string getCompanyName()
        {
            return "LorraNo Inc.";
        }

        public static string getShortCompanyName()
        {
            return "LorraNo";
        }

        public static string getProductName()
        {
            return "LorraNo Outlook Plugin";
        }

        public static string getDataFolder()
        {
            return "LorraNo";
        }
    }
}
