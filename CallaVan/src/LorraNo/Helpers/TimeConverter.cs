using System;
using System.Globalization;

namespace LorraNo.Helpers
{
    public class TimeConverter
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Unix seconds of a local DateTime.</summary>
        public static long dateTimeToSecond(DateTime dt)
        {
            return (long)(dt.ToUniversalTime() - epoch).TotalSeconds;
        }

        /// <summary>Unix seconds of dt taken as UTC.</summary>
        public static long dateTimeToSecondUTC(DateTime dt)
        {
            return (long)(DateTime.SpecifyKind(dt, DateTimeKind.Utc) - epoch).TotalSeconds;
        }

        /// <summary>A UTC DateTime; callers call ToLocalTime.</summary>
        public static DateTime dateTimeFromSecond(long seconds)
        {
            return epoch.AddSeconds(seconds);
        }

        /// <summary>Unix milliseconds as text, the form the page speaks.</summary>
        public static String dateTimeToAbsoluteString(DateTime dt)
        {
            return "" + (dateTimeToSecond(dt) * 1000);
        }

        /// <summary>Reads the archive's Date header text (RFC 1123) and returns local time.</summary>
        public static DateTime parseMsgDateTime(String text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
        }

        public static String dateTimeToRelArchivePath(DateTime dt)
        {
            return dt.ToString("yyyy\\\\MM\\\\dd", CultureInfo.InvariantCulture);
        }
    }
}
