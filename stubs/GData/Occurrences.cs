// Part of the stand-in for Google's calendar service (see Calendar.cs): the times of a recurring
// event, read from the DTSTART, DTEND and RRULE lines of its recurrence text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Google.GData.Calendar;
using Google.GData.Extensions;

namespace Google.GData.Client
{
    internal static class Occurrences
    {
        private static readonly string[] DAYS = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        /// <summary>
        /// A recurring event's Times become the one When of its DTSTART and DTEND lines.
        /// </summary>
        internal static void normalize(EventEntry entry)
        {
            if (entry.Recurrence == null)
            {
                return;
            }
            entry.Times.Clear();
            When first = null;
            foreach (string raw in entry.Recurrence.Value.Split('\n'))
            {
                string line = raw.Trim();
                bool start = line.StartsWith("DTSTART");
                if (!start && !line.StartsWith("DTEND"))
                {
                    continue;
                }
                string value = line.Substring(line.LastIndexOf(':') + 1);
                first = first ?? new When();
                if (start)
                {
                    first.StartTime = parseTime(value);
                    first.AllDay = value.Length == 8;
                }
                else
                {
                    first.EndTime = parseTime(value);
                }
            }
            if (first != null)
            {
                entry.Times.Add(first);
            }
        }

        /// <summary>
        /// Kept simple: a recurring event is in a range when it first starts before the range ends
        /// and its series could still run at the range start, that is it has no UNTIL or COUNT,
        /// its UNTIL is not before the range start, or COUNT steps of INTERVAL x FREQ from the
        /// first end pass the range start. This may take in a series none of whose occurrences fall
        /// in the range; it never leaves out one that has.
        /// </summary>
        internal static bool mayOverlap(EventEntry entry, DateTime from, DateTime to)
        {
            if (entry.Times.Count == 0 || entry.Times[0].StartTime >= to)
            {
                return false;
            }
            Dictionary<string, string> rule = parseRule(entry.Recurrence.Value);
            if (rule.ContainsKey("UNTIL"))
            {
                return until(rule) >= from;
            }
            if (rule.ContainsKey("COUNT"))
            {
                return advance(entry.Times[0].EndTime, rule, int.Parse(rule["COUNT"])) > from;
            }
            return true;
        }

        /// <summary>
        /// The event's times that overlap from..to. A recurring event's occurrences are expanded
        /// for FREQ DAILY, WEEKLY (also with BYDAY), MONTHLY and YEARLY with INTERVAL, COUNT and
        /// UNTIL; BYMONTHDAY and BYMONTH are taken to repeat the first start's date, as the client
        /// writes them. Any other form counts only its first occurrence.
        /// </summary>
        internal static List<When> within(EventEntry entry, DateTime from, DateTime to)
        {
            if (entry.Recurrence == null || entry.Times.Count == 0)
            {
                return entry.Times.Where(w => w.StartTime < to && w.EndTime > from).ToList();
            }
            List<When> found = new List<When>();
            When first = entry.Times[0];
            TimeSpan length = first.EndTime - first.StartTime;
            Dictionary<string, string> rule = parseRule(entry.Recurrence.Value);
            DateTime last = rule.ContainsKey("UNTIL") ? until(rule) : DateTime.MaxValue;
            int count = rule.ContainsKey("COUNT") ? int.Parse(rule["COUNT"]) : int.MaxValue;
            for (int period = 0; ; period++)
            {
                List<DateTime> starts = startsIn(rule, first.StartTime, period);
                if (starts == null)
                {
                    return found;
                }
                foreach (DateTime start in starts)
                {
                    if (start > last || count-- <= 0 || start >= to)
                    {
                        return found;
                    }
                    if (start + length > from)
                    {
                        found.Add(new When { StartTime = start, EndTime = start + length, AllDay = first.AllDay });
                    }
                }
            }
        }

        /// <summary>
        /// The occurrence starts of the period-th step of the rule (weeks start on Monday); null
        /// past the first step for forms not expanded here.
        /// </summary>
        private static List<DateTime> startsIn(Dictionary<string, string> rule, DateTime first, int period)
        {
            string freq = rule.ContainsKey("FREQ") ? rule["FREQ"] : "";
            if (freq == "WEEKLY" && rule.ContainsKey("BYDAY"))
            {
                DateTime week = advance(first.Date.AddDays(-(((int)first.DayOfWeek + 6) % 7)), rule, period);
                return rule["BYDAY"].Split(',')
                    .Select(d => week.AddDays((Array.IndexOf(DAYS, d.Substring(d.Length - 2)) + 6) % 7) + first.TimeOfDay)
                    .Where(d => d >= first).OrderBy(d => d).ToList();
            }
            if (!rule.ContainsKey("BYDAY") && (freq == "DAILY" || freq == "WEEKLY" || freq == "MONTHLY" || freq == "YEARLY"))
            {
                return new List<DateTime> { advance(first, rule, period) };
            }
            return period == 0 ? new List<DateTime> { first } : null;
        }

        /// <summary>
        /// The time steps x INTERVAL units of FREQ later; unchanged for other frequencies.
        /// </summary>
        private static DateTime advance(DateTime time, Dictionary<string, string> rule, int steps)
        {
            int n = steps * Math.Max(1, rule.ContainsKey("INTERVAL") ? int.Parse(rule["INTERVAL"]) : 1);
            switch (rule.ContainsKey("FREQ") ? rule["FREQ"] : "")
            {
                case "DAILY":
                    return time.AddDays(n);
                case "WEEKLY":
                    return time.AddDays(7 * n);
                case "MONTHLY":
                    return time.AddMonths(n);
                case "YEARLY":
                    return time.AddYears(n);
            }
            return time;
        }

        /// <summary>
        /// The parts of the RRULE line, e.g. FREQ=WEEKLY;BYDAY=MO,WE;COUNT=5.
        /// </summary>
        private static Dictionary<string, string> parseRule(string recurrence)
        {
            Dictionary<string, string> rule = new Dictionary<string, string>();
            string line = recurrence.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("RRULE:"));
            if (line != null)
            {
                foreach (string part in line.Substring(6).Split(';'))
                {
                    string[] pair = part.Split('=');
                    rule[pair[0].ToUpperInvariant()] = pair.Length > 1 ? pair[1] : "";
                }
            }
            return rule;
        }

        /// <summary>
        /// An UNTIL date (no time) takes in the whole day.
        /// </summary>
        private static DateTime until(Dictionary<string, string> rule)
        {
            string value = rule["UNTIL"];
            return value.Length == 8 ? parseTime(value).AddDays(1).AddTicks(-1) : parseTime(value);
        }

        /// <summary>
        /// 20240315 (a date), 20240315T100000 (local time; a TZID is taken to be the machine's own
        /// zone, as the client writes it) or 20240315T090000Z (UTC), as local time.
        /// </summary>
        private static DateTime parseTime(string value)
        {
            return DateTime.ParseExact(value, new[] { "yyyyMMdd", "yyyyMMdd'T'HHmmssK" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
