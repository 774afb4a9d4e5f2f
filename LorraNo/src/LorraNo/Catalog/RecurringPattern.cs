/*
 * Stores a recurrence rule as two second-based timestamps and one packed 64-bit word: the type in
 * the top byte, the interval in bits 32–55 and a mask in the low 32 bits. That mask holds weekday
 * bits 0–7, week instance bits 8–15 and month bits 16–23, or one bit per day of the month.
 * olPatternToRecurringPattern builds an instance from an Outlook RecurrencePattern.
 * findFirstMatchOccurrenceDate decodes the type and hands off to a per-type search. Each search
 * steps forward from a starting occurrence by the interval until it hits the match date, passes
 * it, or reaches the end date. Any miss throws System.Exception, so callers use the exception as
 * the "not an occurrence" signal.
 */
using System;
using LorraNo.Helpers;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
namespace LorraNo.Catalog
{
    public class RecurringPattern
    {

        /// <summary>
        /// Values are stored in the top byte of the packed word by makeRecurringInfo.
        /// typeFromOlRecurringType never produces DAILY_WEEK_DAY, and findFirstMatchOccurrenceDate
        /// throws "not supported" for it and for UNKNOWN.
        /// </summary>
        public enum RecurringType
        {
            UNKNOWN = 0,
            DAILY_WEEK_DAY = 1,
            DAILY_DATE = 2,
            WEEKLY = 3,
            MONTHLY_Nth_WEEK_DAY = 4,
            MONTHLY_DATE = 5,
            YEARLY_DATE = 6,
            YEARLY_Nth_WEEK_DAY = 7,

        }

        private long m_startDate;   // UTC+0 timestamp in seconds of the pattern start
        private long m_endDate; // Zero for no specified end, and in UTC+0 timestamp for an end limit

        /// <summary>
        /// Packed by makeRecurringInfo and read back only through the static *FromInfo helpers; its
        /// layout must stay in step with both.
        /// </summary>
        private ulong m_patternInfo;


        /// <summary>
        /// Stores the three values as given, with no validation, so a zero interval or an empty
        /// mask here reaches the searches unchanged.
        /// </summary>
        public RecurringPattern(long startDate, long endDate,  ulong patternInfo)
        {
            m_startDate = startDate;
            m_endDate = endDate;
            m_patternInfo = patternInfo;
        }

        
        public long startDate
        {
            get
            {
                return m_startDate;
            }
            set
            {
                m_startDate = value;
            }
        }

        public long endDate
        {
            get
            {
                return m_endDate;
            }
            set
            {
                m_endDate = value;
            }
        }

        public ulong patternInfo
        {
            get
            {
                return m_patternInfo;
            }
            set
            {
                m_patternInfo = value;
            }

        }
        public DateTime getStartDate()
        {
            return TimeConverter.dateTimeFromSecond(m_startDate);
        }


        /// <summary>
        /// A zero end date means open-ended. It is replaced by a moving bound five years from now
        /// so the search loops still have a limit. Example: with no end, a weekly search checked
        /// today stops after about 260 steps even when match is far in the future.
        /// </summary>
        public DateTime getEndDate()
        {
            if (m_endDate == 0)
            {
                return DateTime.Now.AddYears(5);
            }
            else
            {
                return TimeConverter.dateTimeFromSecond(m_endDate);
            }
        }

        /// <summary>
        /// Starts at the event's start date and adds intervalDays until it equals match or passes
        /// it. Example: start on the 1st, interval 3, match the 7th goes 1 → 4 → 7 and returns the
        /// 7th. Match the 6th goes 1 → 4 → 7; 7 is past 6, so it throws. Because curDate has no
        /// time part, a match carrying a time of day never compares equal.
        /// </summary>
        private DateTime findFirstMatchOccurrenceDateDaily(DateTime evtStart, DateTime evtEnd, DateTime match)
        {
            int intervalDays = intervalFromInfo(m_patternInfo);
            DateTime rEnd = getEndDate();
            DateTime curDate = evtStart.Date; // ignore time
            do
            {
                if (curDate == match)
                {
                    return curDate;
                }
                curDate = curDate.AddDays(intervalDays);
            } while (curDate < rEnd && curDate <= match);
            throw new Exception("No match date found");
        }


        /// <summary>
        /// One bit per DayOfWeek: Sunday is bit 0 and Saturday is bit 6, the same layout as
        /// Outlook's OlDaysOfWeek. Example: mask 0x22 accepts Monday (bit 1) and Friday (bit 5).
        /// </summary>
        private bool hasMatchWeekDay(DateTime match)
        {
            int weekDayMask = dayOfWeekMaskFromInfo(m_patternInfo);
            return ((weekDayMask & (1 << (int)match.DayOfWeek)) != 0);
        }



        /// <summary>
        /// Finds match's weekday in the week (Sunday-based) containing evtStart, then moves forward
        /// whole weeks until it is not before rStart. Example: evtStart on a Wednesday and match a
        /// Monday gives the Monday two days earlier, then +7 days until it reaches rStart. The time
        /// part is dropped only after the weekday shift.
        /// </summary>
        private DateTime firstMatchByWeekDay(DateTime evtStart, DateTime match, DateTime rStart)
        {
            DateTime sundayOfStartWeek = evtStart.AddDays((0 - (int)evtStart.DayOfWeek));
            DateTime curWeekOccur = sundayOfStartWeek.AddDays((int)match.DayOfWeek).Date;

            while (curWeekOccur < rStart)
            {
                curWeekOccur = curWeekOccur.AddDays(7);
            }
            return curWeekOccur;
        }
        /// <summary>
        /// The weekly phase is anchored on the occurrence from firstMatchByWeekDay, so with
        /// interval 2 only weeks an even number of weeks after that anchor can match.
        /// </summary>
        private DateTime findFirstMatchOccurrenceDateWeekly(DateTime evtStart, DateTime evtEnd, DateTime match)
        {
            if (!hasMatchWeekDay(match))
            {
                throw new Exception("Week day doesn't match.");
            }
            int intervalWeek = intervalFromInfo(m_patternInfo);
            DateTime rEnd = getEndDate();

            DateTime curWeekOccur = firstMatchByWeekDay(evtStart, match, getStartDate());
            do
            {
                if (curWeekOccur == match)
                {
                    return curWeekOccur;
                }
                // Each step jumps intervalWeek whole weeks, so the weekday of curWeekOccur never
                // changes inside the loop.
                curWeekOccur = curWeekOccur.AddDays(intervalWeek * 7);
            } while (curWeekOccur < rEnd && curWeekOccur <= match);
            throw new Exception("No match date found");

        }

        /// <summary>
        /// nth 1–4 picks that occurrence of evtStart's weekday from currentMonth; nth 5 picks the
        /// last one in the month. The returned day keeps currentMonth's time part.
        /// </summary>
        private DateTime firstMatchByWeekDayInMonth(DateTime currentMonth, int nth, DateTime evtStart)
        {
            // Starts from the month's last day and moves back to the wanted weekday. Example: the
            // month ends on a Wednesday (3) and the target is Friday (5), so the else branch goes
            // 3 + 7 days back to the previous Sunday, then forward 5, landing 5 days before the
            // month end.
            if (nth == 5) // "last"
            {
                DateTime endDayOfMonth = currentMonth.AddMonths(1).AddDays(-1);
                if (evtStart.DayOfWeek <= endDayOfMonth.DayOfWeek)
                {
                    return endDayOfMonth.AddDays(evtStart.DayOfWeek - endDayOfMonth.DayOfWeek);
                }
                else
                {
                    DateTime sundayOfEndMonth = endDayOfMonth.AddDays(0 - (int)endDayOfMonth.DayOfWeek - 7);
                    return sundayOfEndMonth.AddDays((int)evtStart.DayOfWeek);
                }
            }
            else
            {
                // Example: the month starts on a Tuesday (2), the target is Monday (1) and nth is
                // 2. The else branch adds 7 + 1 − 2 + 7 = 13 days, giving day 14, the second
                // Monday.
                if (evtStart.DayOfWeek >= currentMonth.DayOfWeek)
                {
                    return currentMonth.AddDays(evtStart.DayOfWeek - currentMonth.DayOfWeek + (nth - 1) * 7);
                }
                else
                {
                    return currentMonth.AddDays(7 + (int)evtStart.DayOfWeek - (int)currentMonth.DayOfWeek + (nth - 1) * 7);
                }
            }
        }


        /// <summary>
        /// After the mask check, each pass computes the nth weekday of one month and accepts it
        /// only if it equals match and lies in [start, end). The weekday comes from evtStart, not
        /// from the mask. Months advance by the interval until an occurrence reaches the end or
        /// passes match.
        /// </summary>
        private DateTime findFirstMatchOccurrenceDateMonthlyWeekDay(DateTime evtStart, DateTime evtEnd, DateTime match)
        {
            if (!hasMatchWeekDay(match))
            {
                throw new Exception("Week day doesn't match.");
            }
            int intervalMonth= intervalFromInfo(m_patternInfo);
            int instance = weekInstanceFromInfo(m_patternInfo);

            DateTime rEnd = getEndDate();
            DateTime rStart = getStartDate();
            DateTime firstDayOfMonth = evtStart.Date.AddDays(-rStart.Day + 1);
            DateTime curOccurrence;
            do
            {

                curOccurrence = firstMatchByWeekDayInMonth(firstDayOfMonth, instance, evtStart);
                if (curOccurrence == match && curOccurrence >= rStart && curOccurrence < rEnd)
                {
                    return curOccurrence;
                }
                firstDayOfMonth = firstDayOfMonth.AddMonths(intervalMonth);
            } while (curOccurrence < rEnd && curOccurrence <= match);
            throw new Exception("No match date found");
        }

        /// <summary>
        /// Same walk as the monthly nth-weekday search, but it steps whole years and takes the
        /// weekday from the pattern start rather than from evtStart.
        /// </summary>
        private DateTime findFirstMatchOccurrenceDateYearlyWeekDay(DateTime evtStart, DateTime evtEnd, DateTime match)
        {
            if (!hasMatchWeekDay(match))
            {
                throw new Exception("Week day doesn't match.");
            }
            int intervalYear = intervalFromInfo(m_patternInfo);
            int instance = weekInstanceFromInfo(m_patternInfo);

            DateTime rEnd = getEndDate();
            DateTime rStart = getStartDate();
            DateTime firstDayOfMonth = evtStart.Date.AddDays(-rStart.Day + 1);
            DateTime curOccurrence;

            do
            {
                // rStart is passed as the weekday source, so the weekday of the pattern start
                // decides which day is picked in each year.
                curOccurrence = firstMatchByWeekDayInMonth(firstDayOfMonth, instance, rStart);
                if (curOccurrence == match && curOccurrence >= rStart && curOccurrence < rEnd)
                {
                    return curOccurrence;
                }
                firstDayOfMonth = firstDayOfMonth.AddYears(intervalYear);
            } while (curOccurrence < rEnd && curOccurrence <= match);
            throw new Exception("No match date found");
        }


        /// <summary>
        /// Day d of the month is bit d − 1. Example: the 15th tests bit 14, value 0x4000.
        /// </summary>
        private bool hasMatchDate(DateTime match)
        {
            int dateMask = dayOfMonthMaskFromInfo(m_patternInfo);
            return ((dateMask & (1 << (match.Day - 1))) != 0);
        }



        /// <summary>
        /// Puts match's day number into evtStart's month, then moves forward a month at a time
        /// until it is not before rStart.
        /// </summary>
        private DateTime firstMatchByMonthlyDate(DateTime evtStart, DateTime match, DateTime rStart)
        {
            DateTime firstDayOfStartMonth = evtStart.AddDays(-1 * evtStart.Day + 1);
            DateTime curMonthOccur = firstDayOfStartMonth.AddDays(match.Day - 1).Date;

            while (curMonthOccur < rStart)
            {
                curMonthOccur = curMonthOccur.AddMonths(1);
            }
            return curMonthOccur;
        }

        /// <summary>
        /// Only the day-of-month bit is checked up front; the walk then advances by the interval in
        /// months from the first occurrence found.
        /// </summary>
        private DateTime findFirstMatchOccurrenceDateMonthlyDate(DateTime evtStart, DateTime evtEnd, DateTime match)
        {
            if (!hasMatchDate(match))
            {
                throw new Exception("Monthly Date day doesn't match.");
            }
            int intervalMonth = intervalFromInfo(m_patternInfo);
            DateTime rEnd = getEndDate();
            DateTime curMonthOccur = firstMatchByMonthlyDate(evtStart, match, getStartDate());
            DateTime firstOccur = curMonthOccur;
            int months = 0;
            do
            {
                if (curMonthOccur == match)
                {
                    return curMonthOccur;
                }
                // Counted from the first occurrence, so a day clamped in a short month is not kept.
                months += intervalMonth;
                // Example: first occurrence on the 31st of January with interval 1 gives 28 or 29
                // February, then 31 March, instead of 28 March.
                curMonthOccur = firstOccur.AddMonths(months);
            } while (curMonthOccur < rEnd && curMonthOccur <= match);
            throw new Exception("No match date found");

        }


        /// <summary>
        /// Only the day-of-month bit is checked; the month comes from the first occurrence found by
        /// firstMatchByMonthlyDate, and later steps add whole years to it.
        /// </summary>
        private DateTime findFirstMatchOccurrenceDateYearlyDate(DateTime evtStart, DateTime evtEnd, DateTime match)
        {
            if (!hasMatchDate(match))
            {
                throw new Exception("Monthly Date day doesn't match.");
            }
            int intervalYear = intervalFromInfo(m_patternInfo);
            DateTime rEnd = getEndDate();

            DateTime curYearOccur = firstMatchByMonthlyDate(evtStart, match, getStartDate());
            DateTime firstOccur = curYearOccur;
            int years = 0;
            do
            {
                if (curYearOccur == match)
                {
                    return curYearOccur;
                }
                // Counted from the first occurrence, so a 29 February clamped to the 28th is not kept.
                years += intervalYear;
                curYearOccur = firstOccur.AddYears(years);
            } while (curYearOccur < rEnd && curYearOccur <= match);
            throw new Exception("No match date found");
        }

        /// <summary>
        /// Public entry point. It returns match itself as a date when match is an occurrence of
        /// this pattern, and otherwise throws. The pattern type in the packed word picks which
        /// search runs.
        /// </summary>
        public DateTime findFirstMatchOccurrenceDate(DateTime evtStart, DateTime evtEnd, DateTime match)
        {
            RecurringType rType = typeFromInfo(m_patternInfo);
            if (rType == RecurringType.DAILY_DATE)
            {
                return findFirstMatchOccurrenceDateDaily(evtStart, evtEnd, match);
            }
            else if (rType == RecurringType.WEEKLY)
            {
                return findFirstMatchOccurrenceDateWeekly(evtStart, evtEnd, match);
            }
            else if (rType == RecurringType.MONTHLY_DATE)
            {
                return findFirstMatchOccurrenceDateMonthlyDate(evtStart, evtEnd, match);
            }
            else if (rType == RecurringType.MONTHLY_Nth_WEEK_DAY)
            {
                return findFirstMatchOccurrenceDateMonthlyWeekDay(evtStart, evtEnd, match);
            }
            else if (rType == RecurringType.YEARLY_DATE)
            {
                return findFirstMatchOccurrenceDateYearlyDate(evtStart, evtEnd, match);
            }
            else if (rType == RecurringType.YEARLY_Nth_WEEK_DAY)
            {
                return findFirstMatchOccurrenceDateYearlyWeekDay(evtStart, evtEnd, match);
            }
            else
            {
                throw new Exception("Recurring pattern not supported");
            }
        }


        /// <summary>
        /// Inverse of typeFromOlRecurringType for the six supported types; anything else throws.
        /// </summary>
        private OlRecurrenceType getOlRecurrenceType()
        {
            RecurringType rType = typeFromInfo(m_patternInfo);
            if (rType == RecurringType.DAILY_DATE)
            {
                return OlRecurrenceType.olRecursDaily;
            }
            else if (rType == RecurringType.WEEKLY)
            {
                return OlRecurrenceType.olRecursWeekly;
            }
            else if (rType == RecurringType.MONTHLY_DATE)
            {
                return OlRecurrenceType.olRecursMonthly;
            }
            else if (rType == RecurringType.MONTHLY_Nth_WEEK_DAY)
            {
                return OlRecurrenceType.olRecursMonthNth;
            }
            else if (rType == RecurringType.YEARLY_DATE)
            {
                return OlRecurrenceType.olRecursYearly;
            }
            else if (rType == RecurringType.YEARLY_Nth_WEEK_DAY)
            {
                return OlRecurrenceType.olRecursYearNth;
            }
            else
            {
                throw new Exception("Recurring pattern not supported");
            }
        }

        // static helpers

        static private int weekInstanceFromInfo( ulong info)
        {
            // Bits 8–15, filled from Outlook's Instance for the nth-weekday types; the value 5 is
            // treated as "last" by firstMatchByWeekDayInMonth.
            return (int)((info >> 8) & 0xff);
        }
        /// <summary>
        /// Bits 16–23, filled only for yearly nth-weekday patterns by maskFromOlPattern.
        /// </summary>
        static private int monthOfYearFromInfo( ulong info)
        {
            return (int)((info >> 16) & 0xff);
        }

        /// <summary>
        /// Example: WEEKLY (3), interval 2, mask 0x22 gives 0x0300000200000022. Neither interval
        /// nor mask is range-checked, so an interval above 0xFFFFFF or a mask above 32 bits would
        /// spill into the fields above it.
        /// </summary>
        static private ulong makeRecurringInfo(RecurringType type, ulong interval, ulong mask)
        {
            ulong ret = (ulong)type;
            return ((ret << 56) | (interval << (32)) | (mask));
        }


        static private RecurringType typeFromInfo( ulong info)
        {

            // The top byte is cast straight to the enum, so an undefined value passes through and
            // later hits the "not supported" branches.
            return  (RecurringType)(info >> 56); 
       }

        static private int intervalFromInfo(ulong info)
        {
            return (int)((info >> 32) & 0xffffff);
        }

        static private int dayOfMonthMaskFromInfo(ulong info)
        {
            // The whole low 32 bits are used as a day-of-month bitset, so for nth-weekday patterns
            // this also includes the instance and month bytes.
            return (int)(info & 0xffffffff);
        }

        static private int dayOfWeekMaskFromInfo(ulong info)
        {
            return (int)(info & 0xff);
        }
        /// <summary>
        /// Returns the lowest set day among bits 0–30. Example: 0x4000 gives 15, and a mask with
        /// none of those bits set throws.
        /// </summary>
        static private int dayOfMonthFromInfo(ulong info)
        {
            for(int i=0; i<31; i++)
            {
                if (((info >> i) & 1) == 1)
                {
                    return (i+1);
                }
            }
            throw new Exception("Invalid day of month mask");
        }
     
        /// <summary>
        /// Builds the low mask bits for each Outlook recurrence kind. Yearly-by-date keeps only the
        /// day bit, not the month. Unknown kinds and daily patterns give 0.
        /// </summary>
        static ulong maskFromOlPattern(RecurrencePattern olPattern)
        {
            if(olPattern.RecurrenceType == OlRecurrenceType.olRecursDaily)
            {
                return 0; // Daily is by interval.
            }
            else if(olPattern.RecurrenceType == OlRecurrenceType.olRecursWeekly)
            {

                return (ulong) olPattern.DayOfWeekMask;
            }
            else if(olPattern.RecurrenceType == OlRecurrenceType.olRecursMonthly)
            {

                // DayOfMonth 1–31 maps to bits 0–30; example: 15 becomes 0x4000.
                return (((ulong)1)<<(olPattern.DayOfMonth - 1));
            }
            else if(olPattern.RecurrenceType == OlRecurrenceType.olRecursMonthNth)
            {
                 
                ulong inst = ((ulong)olPattern.Instance) << 8;
                
                ulong dayOfWeek = (ulong)olPattern.DayOfWeekMask;  // == DayOfWeekMask
                return (dayOfWeek | inst) ;
            }
            else if(olPattern.RecurrenceType == OlRecurrenceType.olRecursYearly)
            {
                return (((ulong)1)<<(olPattern.DayOfMonth - 1));    
            }
            else if(olPattern.RecurrenceType == OlRecurrenceType.olRecursYearNth)
            {
                ulong inst = ((ulong)olPattern.Instance) << 8;
                ulong dayOfWeek = (ulong)olPattern.DayOfWeekMask;
                // Together these give 0xMMIIWW: weekday bits in the low byte, instance above them,
                // month above that.
                ulong monthOfYear = ((ulong)olPattern.MonthOfYear) << 16;
                return ( dayOfWeek | inst | monthOfYear);   
            }
            else
            {
                return 0;
            }
        }


        static RecurringType typeFromOlRecurringType(OlRecurrenceType olType)
        {
            if (olType == OlRecurrenceType.olRecursDaily)
            {
                return RecurringType.DAILY_DATE; // Daily is by interval.
            }
            else if (olType == OlRecurrenceType.olRecursWeekly)
            {
                return RecurringType.WEEKLY;
            }
            else if (olType == OlRecurrenceType.olRecursMonthly)
            {
                return RecurringType.MONTHLY_DATE;
            }
            else if (olType == OlRecurrenceType.olRecursMonthNth)
            {
                return RecurringType.MONTHLY_Nth_WEEK_DAY;
            }
            else if (olType == OlRecurrenceType.olRecursYearly)
            {
                return RecurringType.YEARLY_DATE;
            }
            else if (olType == OlRecurrenceType.olRecursYearNth)
            {
                return RecurringType.YEARLY_Nth_WEEK_DAY;
            }
            else
            {
                return RecurringType.UNKNOWN;
            }
        }

        public static RecurringPattern olPatternToRecurringPattern(RecurrencePattern olPattern)
        {
      
            // Both dates keep only the calendar day, converted to seconds by TimeConverter.
            long startDate = TimeConverter.dateTimeToSecondUTC(olPattern.PatternStartDate.Date);
            // A zero end date stands for "no end", which getEndDate turns into five years from
            // now.
            long endDate = 0;
            if (olPattern.NoEndDate == false)
            {
                endDate = TimeConverter.dateTimeToSecondUTC(olPattern.PatternEndDate.Date);
            }
            

            RecurringType type = typeFromOlRecurringType(olPattern.RecurrenceType);
            ulong mask = maskFromOlPattern(olPattern);
            // Every search loop advances by this interval, so a zero would leave the current date
            // unchanged and the loop would never move past it.
            ulong interval = (ulong)(olPattern.Interval == 0 ? 1 : olPattern.Interval); // An interval of zero is not possible, it should at least be 1.
            ulong patternInfo = makeRecurringInfo(type, interval, mask);

            return new RecurringPattern(startDate, endDate, patternInfo);
        }

    }
}
