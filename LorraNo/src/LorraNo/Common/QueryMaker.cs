/*
 * Builds filter strings for Outlook's Items.Restrict. Most are DASL queries prefixed with @SQL= on
 * the mail date or the calendar end. They compare against a time worked out from DateTime.Now and
 * written with the current culture's "g" pattern, so the text depends on locale.
 */
using System;
using Microsoft.Office.Interop.Outlook;

namespace LorraNo.Common
{
    public class QueryMaker
    {
        public static string findMailInRange(DateTime startTime, DateTime endTime)
        {
            return "@SQL=(\"urn:schemas:httpmail:date\" <= '"
                + (DateTime.Now - new TimeSpan(7, 0, 0, 0)).ToString("g")
                + "')";
        }

        /// <summary>
        /// The cutoff is now minus n hours, e.g. n = 24 matches mail dated within the last day.
        /// </summary>
        public static string findMailInLastNHours(int n)
        {
            return "@SQL=(\"urn:schemas:httpmail:date\" >= '"
                + (DateTime.Now - new TimeSpan(0, n, 0, 0)).ToString("g")
                + "')";
        }

        public static string findMailOlderThanNHours(int n)
        {
            return "@SQL=(\"urn:schemas:httpmail:date\" < '"
                + (DateTime.Now - new TimeSpan(0, n, 0, 0)).ToString("g")
                + "')";
        }

        public static string findModifiedAddressInLastNHours(int n)
        {
            return "@SQL=(\"urn:schemas:httpmail:date\" >= '"
                + (DateTime.Now - new TimeSpan(0, n, 0, 0)).ToString("g")
                + "')";
        }

        /// <summary>
        /// Compares against midnight at the start of today, so events that ended earlier today
        /// still match.
        /// </summary>
        public static string findEventAfterToday()
        {
            return "@SQL=(\"urn:schemas:calendar:dtend\" >= '"
                + DateTime.Now.Date.ToString("g")
                + "')";
        }

        public static string findTaskAfterToday()
        {
            return "%next7days\\(\"http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81050040\"\\)%";
        }
    }
}
