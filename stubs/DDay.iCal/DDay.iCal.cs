// Stand-in for the DDay.iCal library: RRULE text to and from a RecurrencePattern, and iCalendar
// date-time text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DDay.iCal.DataTypes
{
    public class iCalDateTime
    {
        public iCalDateTime(DateTime value)
        {
            Value = value;
        }

        public DateTime Value { get; set; }
    }

    public enum FrequencyType
    {
        Daily,
        Weekly,
        Monthly,
        Yearly
    }

    /// <summary>
    /// A BYDAY entry: Num is the ordinal in the month or year (2 is the second, -1 the last), 0
    /// for every such day.
    /// </summary>
    public class DaySpecifier
    {
        public DayOfWeek DayOfWeek { get; set; }
        public int Num { get; set; }
    }

    /// <summary>
    /// Absent parts read as Interval 1, Count 0 and Until null.
    /// </summary>
    public class RecurrencePattern
    {
        internal static readonly string[] DAYS = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        public FrequencyType Frequency { get; set; }
        public int Interval { get; set; } = 1;
        public int Count { get; set; }
        public iCalDateTime Until { get; set; }
        public List<DaySpecifier> ByDay { get; } = new List<DaySpecifier>();
        public List<int> ByMonthDay { get; } = new List<int>();
        public List<int> ByMonth { get; } = new List<int>();

        public RecurrencePattern()
        {
        }

        /// <summary>
        /// Reads a rule such as RRULE:FREQ=MONTHLY;COUNT=5;BYDAY=2TU; the RRULE: prefix may be
        /// left off. UNTIL in UTC (a trailing Z) becomes local time.
        /// </summary>
        public RecurrencePattern(string rule)
        {
            foreach (string part in rule.Substring(rule.IndexOf(':') + 1).Split(';'))
            {
                string[] kv = part.Split('=');
                if (kv.Length != 2)
                    continue;
                string v = kv[1].Trim();
                switch (kv[0].Trim().ToUpperInvariant())
                {
                    case "FREQ":
                        Frequency = (FrequencyType)Enum.Parse(typeof(FrequencyType), v, true);
                        break;
                    case "INTERVAL":
                        Interval = int.Parse(v);
                        break;
                    case "COUNT":
                        Count = int.Parse(v);
                        break;
                    case "UNTIL":
                        DateTime d = DateTime.ParseExact(v.TrimEnd('Z'), new[] { "yyyyMMdd", "yyyyMMdd'T'HHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
                        Until = new iCalDateTime(v.EndsWith("Z") ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime() : d);
                        break;
                    case "BYDAY":
                        foreach (string s in v.Split(','))
                        {
                            DaySpecifier ds = new DaySpecifier();
                            ds.DayOfWeek = (DayOfWeek)Array.IndexOf(DAYS, s.Substring(s.Length - 2).ToUpperInvariant());
                            if (s.Length > 2)
                                ds.Num = int.Parse(s.Substring(0, s.Length - 2));
                            ByDay.Add(ds);
                        }
                        break;
                    case "BYMONTHDAY":
                        ByMonthDay.AddRange(Array.ConvertAll(v.Split(','), int.Parse));
                        break;
                    case "BYMONTH":
                        ByMonth.AddRange(Array.ConvertAll(v.Split(','), int.Parse));
                        break;
                }
            }
        }
    }
}

namespace DDay.iCal.Serialization
{
    public interface ISerializable
    {
        string SerializeToString();
    }
}

namespace DDay.iCal.Serialization.iCalendar
{
    using DDay.iCal.DataTypes;
    using DDay.iCal.Serialization.iCalendar.DataTypes;

    public static class SerializerFactory
    {
        /// <summary>
        /// Takes a RecurrencePattern.
        /// </summary>
        public static ISerializable Create(object obj)
        {
            // This stub handles only RecurrencePattern, and any other object fails the cast with
            // an InvalidCastException. DDay.iCal's factory instead picks a serializer by the
            // object's type.
            return new RecurrencePatternSerializer((RecurrencePattern)obj);
        }

        /// <summary>
        /// Writes FREQ, then COUNT or UNTIL, INTERVAL (when not 1), BYDAY, BYMONTHDAY, BYMONTH.
        /// </summary>
        private class RecurrencePatternSerializer : ISerializable
        {
            private RecurrencePattern m_rp;

            public RecurrencePatternSerializer(RecurrencePattern rp)
            {
                m_rp = rp;
            }

            public string SerializeToString()
            {
                StringBuilder sb = new StringBuilder("FREQ=" + m_rp.Frequency.ToString().ToUpperInvariant());
                if (m_rp.Count > 0)
                    sb.Append(";COUNT=" + m_rp.Count);
                else if (m_rp.Until != null)
                    sb.Append(";UNTIL=" + new iCalDateTimeSerializer(m_rp.Until).SerializeToString());
                if (m_rp.Interval > 1)
                    sb.Append(";INTERVAL=" + m_rp.Interval);
                if (m_rp.ByDay.Count > 0)
                    sb.Append(";BYDAY=" + string.Join(",", m_rp.ByDay.ConvertAll(d => (d.Num != 0 ? d.Num.ToString() : "") + RecurrencePattern.DAYS[(int)d.DayOfWeek])));
                if (m_rp.ByMonthDay.Count > 0)
                    sb.Append(";BYMONTHDAY=" + string.Join(",", m_rp.ByMonthDay));
                if (m_rp.ByMonth.Count > 0)
                    sb.Append(";BYMONTH=" + string.Join(",", m_rp.ByMonth));
                return sb.ToString();
            }
        }
    }
}

namespace DDay.iCal.Serialization.iCalendar.DataTypes
{
    using DDay.iCal.DataTypes;

    /// <summary>
    /// Local time as yyyyMMddTHHmmss; at midnight only the date, yyyyMMdd.
    /// </summary>
    public class iCalDateTimeSerializer : ISerializable
    {
        protected iCalDateTime m_dt;

        public iCalDateTimeSerializer(iCalDateTime dt)
        {
            m_dt = dt;
        }

        public virtual string SerializeToString()
        {
            return m_dt.Value.ToString(m_dt.Value.TimeOfDay == TimeSpan.Zero ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The time in UTC as yyyyMMddTHHmmssZ; a midnight date stays yyyyMMdd, as a date has no zone.
    /// </summary>
    public class iCalDateTimeUTCSerializer : iCalDateTimeSerializer
    {
        public iCalDateTimeUTCSerializer(iCalDateTime dt) : base(dt)
        {
        }

        public override string SerializeToString()
        {
            if (m_dt.Value.TimeOfDay == TimeSpan.Zero)
                return base.SerializeToString();
            return m_dt.Value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
