/*
 * Converts calendar events both ways between Outlook appointment items and Google Calendar
 * entries, and computes MD5 signatures of events. Going from Outlook to Google, it copies subject,
 * body, location, recipients and reminder. For a recurring item it writes DTSTART, DTEND and RRULE
 * lines into the entry's recurrence text, choosing a zone name from TZID_MAP by the machine's base
 * UTC offset. Going from Google to Outlook, it copies times, text, attendees and reminder minutes,
 * then parses the RRULE line back into the item's recurrence pattern. The signature methods hash
 * text built from an entry's fields; an Outlook item is first converted into a fresh entry, so
 * both sides are hashed by the same code. Every member is static, and the only shared state is
 * TZID_MAP.
 */
using System;
using System.Collections.Generic;

using LorraNo.Helpers;
using Google.GData.Extensions;
using Google.GData.Calendar;
using Google.GData.Extensions.MediaRss;
using System.Windows.Forms;
using System.IO;



namespace LorraNo.GData
{
    using LorraNo.Catalog;
    using LorraNo.Common;
    using Microsoft.Office.Interop.Outlook;
    using System.Diagnostics;
    using DDay.iCal.Serialization;
    using DDay.iCal.Serialization.iCalendar;
    using DDay.iCal.Serialization.iCalendar.DataTypes;
    using DDay.iCal.DataTypes;
    using System.Text;
    using RecurrencePattern = Microsoft.Office.Interop.Outlook.RecurrencePattern;
    using RRULE = DDay.iCal.DataTypes.RecurrencePattern;
    using Reminder = Google.GData.Extensions.Reminder;
    using Exception = System.Exception;
    

    /**
     * Convert data structure
     * 
     */
    public class EventConverter
    {
         
        #region convert one entry from Outlook to Google

        /// <summary>
        /// Maps a whole number of hours of UTC offset to one zone name used in the TZID parameter.
        /// Offsets that are not listed, such as +4 or +5, have no entry and make getTZID return an
        /// empty string.
        /// </summary>
        public static Dictionary<int, string> TZID_MAP = new Dictionary<int, string>();
        /// <summary>
        /// Fills TZID_MAP once, before any member of the class is first used, so getTZID always
        /// sees the complete table.
        /// </summary>
        static EventConverter()
        {
            TZID_MAP.Add(-4, "America/Santiago");
            TZID_MAP.Add(-5, "America/New_York");
            TZID_MAP.Add(-6, "America/Chicago");
            TZID_MAP.Add(-7, "America/Denver");
            TZID_MAP.Add(-8, "America/Los_Angeles");
            TZID_MAP.Add(-9, "America/Anchorage");
            TZID_MAP.Add(-10, "Pacific/Honolulu");
            TZID_MAP.Add(-11, "Pacific/Pago_Pago");
            TZID_MAP.Add(0, "Europe/London");
            TZID_MAP.Add(1, "Europe/Rome");
            TZID_MAP.Add(2, "Europe/Athens");
            TZID_MAP.Add(3, "Europe/Moscow");
            TZID_MAP.Add(8, "Asia/Hong_Kong");
            TZID_MAP.Add(9, "Asia/Tokyo");
            TZID_MAP.Add(10, "Australia/Sydney");
            TZID_MAP.Add(12, "Pacific/Auckland");
        }

        /**
        * Transfer recipient from outlook to google calendar event
        * 
        */
        private static void transferOlAttendees(AppointmentItem item, EventEntry entry)
        {
            // The configured gmail address is excluded below, so the syncing account is never sent
            // to Google as one of its own attendees.
            String gmail = LorraNo.Catalog.Property.getStringProperty("gmail");
            foreach (Recipient recipient in item.Recipients)
            {
                // Recipients with no address, or an address that fails the format check, are
                // skipped instead of producing a Who with a bad Email.
                String emailAddress = OLUtils.emailFromRecipient(recipient);
                if (emailAddress != null
                     && Utils.isValidEmail(emailAddress)
                    // avoid email of accounts
                    && !emailAddress.Equals(gmail)
                    && !LorraNo.Common.AccountManager.instance.isCurrentUser(emailAddress))
                {

                    Who who = new Who();
                    who.ValueString = recipient.Name;
                    who.Email = emailAddress;
                    who.Rel = "http://schemas.google.com/g/2005#event.attendee";

                    Who.AttendeeType type = new Who.AttendeeType();
                    // Recipient types 0 and 1 both become required attendees; every other value,
                    // including 2 and 3, becomes optional.
                    if (recipient.Type == 0) // Originator
                    {
                        type.Value = "http://schemas.google.com/g/2005#event.required";
                    }
                    else if (recipient.Type == 1)
                    {
                        type.Value = "http://schemas.google.com/g/2005#event.required";
                    }
                    else
                    {
                        // 2 optional
                        // 3 resouce
                        type.Value = "http://schemas.google.com/g/2005#event.optional";
                    }

                    // Every copied attendee starts as invited. Outlook response states are not
                    // carried over.
                    Who.AttendeeStatus status = new Who.AttendeeStatus();
                    status.Value = "http://schemas.google.com/g/2005#event.invited";

                    who.Attendee_Status = status;
                    who.Attendee_Type = type;

                    entry.Participants.Add(who);
                }
            } // of for each


        }


        /**
         * Get timezoneid from date time
         * 
         **/
        private static string getTZID(DateTime dt)
        {
            // The result depends only on the machine's local zone and its base offset, which
            // ignores daylight saving. The dt argument is not read. Example: a base offset of -5 h
            // gives "TZID=America/New_York"; an offset of +5:30 truncates to 5, which is not in
            // the map.
            System.TimeZoneInfo local = System.TimeZoneInfo.Local;
            TimeSpan timeSpan = local.BaseUtcOffset;
            
            int offset = (int)(timeSpan.TotalHours);
           
            try
            {
                // An offset that is missing from the map throws on lookup. The throw is caught
                // below and turned into an empty string, which tells convertRecurringEvent to fall
                // back to UTC times.
                return "TZID=" + EventConverter.TZID_MAP[offset];
            }
            catch (Exception){}
            return "";
        }



        /// <summary>
        /// Writes one iCalendar property line ending in CRLF. A timed value gives
        /// "DTSTART;TZID=America/New_York:" followed by the local serialized time. An all-day value
        /// gives "DTSTART;VALUE=DATE:" and drops the tzid.
        /// </summary>
        private static void appendTimeInfo(StringBuilder builder, String token, DateTime dt, bool allDay, String tzid)
        {
            iCalDateTime icalDt = new iCalDateTime(dt);

            iCalDateTimeSerializer dts = new iCalDateTimeSerializer(icalDt);
            String dtFormatted = dts.SerializeToString();
            if (allDay)
            {
                builder.Append(token);
                builder.Append(";VALUE=DATE:");
            }
            else
            {
                builder.Append(token);
                builder.Append(";");
                builder.Append(tzid);
                builder.Append(":");
            }
            builder.Append(dtFormatted);
            builder.Append("\r\n");


        }

        /// <summary>
        /// Same line layout as appendTimeInfo, but the time is serialized by the UTC serializer and
        /// carries no TZID parameter. convertRecurringEvent uses it when no zone name can be found.
        /// </summary>
        private static void appendUTCTimeInfo(StringBuilder builder, String token, DateTime dt, bool allDay)
        {
            iCalDateTime icalDt = new iCalDateTime(dt);

            iCalDateTimeUTCSerializer dts = new iCalDateTimeUTCSerializer(icalDt);
            String dtFormatted = dts.SerializeToString();
            if (allDay)
            {
                builder.Append(token);
                builder.Append(";VALUE=DATE:");
            }
            else
            {
                builder.Append(token);
                builder.Append(":");
            }
            builder.Append(dtFormatted);
            builder.Append("\r\n");


        }


        /// <summary>
        /// Builds the entry's recurrence text as three CRLF-terminated lines in this order:
        /// DTSTART, DTEND, then RRULE. The single-event When path is not used for recurring items,
        /// so this text is the only place their times are stored.
        /// </summary>
        private static void convertRecurringEvent(AppointmentItem item, EventEntry entry)
        {
            item.GetRecurrencePattern();

            StringBuilder builder = new StringBuilder(300);

            // Both time lines must use the same form. Either both carry the TZID or both are
            // written as UTC, chosen once here.
            String tzid = getTZID(item.Start);
            if (tzid.Length > 0)
            {
                appendTimeInfo(builder, "DTSTART", item.Start, item.AllDayEvent, tzid);
                appendTimeInfo(builder, "DTEND", item.End, item.AllDayEvent, tzid);

            }
            else
            { // no proper timeinfo
                appendUTCTimeInfo(builder, "DTSTART", item.Start, item.AllDayEvent);
                appendUTCTimeInfo(builder, "DTEND", item.End, item.AllDayEvent);
            }
            // The serializer output follows an "RRULE:" prefix added below. extractRule later
            // looks for lines that start with "RRULE", so that prefix must stay.
            RRULE pattern = olRecurrence2GRecurrence(item.GetRecurrencePattern());

            ISerializable serializer = SerializerFactory.Create(pattern);
            String s = serializer.SerializeToString();

            builder.Append("RRULE:");
            builder.Append(s);
            builder.Append("\r\n");

            Recurrence recurrence = new Recurrence();
            recurrence.Value = builder.ToString();
            entry.Recurrence = recurrence;

        }

        /**
         * Convert one Outlook item to Google Calendar entry 
         * 
         */
        public static void olEvent2EventEntry(AppointmentItem item, EventEntry entry)
        {
            // Overwrites title and body on every call. The steps after this decide which other
            // fields are replaced or kept.
            entry.Title.Text = item.Subject;
            entry.Content.Content = item.Body;

            // An empty or null Outlook location leaves any existing entry locations untouched.
            // Only a non-empty location replaces them with a single Where.
            if (item.Location != null && item.Location.Length > 0)
            {
                entry.Locations.Clear();
                Where loc = new Where();
                loc.ValueString = item.Location;
                entry.Locations.Add(loc);
            }

            // Participants are cleared before copying, so repeated conversions of the same item do
            // not pile up duplicate attendees.
            entry.Participants.Clear();
            transferOlAttendees(item, entry);

            // Recurring items get recurrence text and their Times list is left as it is. Single
            // items have Times replaced by exactly one When built from Start, End and AllDayEvent.
            if (item.IsRecurring)
            {
                convertRecurringEvent(item, entry);
            }
            else
            {
                When eventTime = new Google.GData.Extensions.When();

                entry.Times.Clear();

                eventTime.StartTime = item.Start;
                eventTime.EndTime = item.End;

                eventTime.AllDay = item.AllDayEvent;

                entry.Times.Add(eventTime);
            }

            Reminder oReminder = new Reminder();

            oReminder.Minutes = item.ReminderMinutesBeforeStart;

            // Any earlier reminders on the entry are replaced by at most one, always using the sms
            // method, and only when the item's reminder is on.
            oReminder.Method = Reminder.ReminderMethod.sms;
            entry.Reminders.Clear();
            if (item.ReminderSet)
                entry.Reminders.Add(oReminder);

        }

        /// <summary>
        /// Adds one DaySpecifier to ByDay for each day set in the Outlook mask, checked from Sunday
        /// to Saturday. Each specifier gets the same ordinal from the pattern's Instance. Example:
        /// Monday|Wednesday with Instance 2 gives 2MO and 2WE.
        /// </summary>
        private static void convertWeekDays(RecurrencePattern olPattern, RRULE rp)
        {
            OlDaysOfWeek weekdays = olPattern.DayOfWeekMask;

            if ((weekdays & OlDaysOfWeek.olSunday) != 0)
            {
                DaySpecifier ds = new DaySpecifier();
                ds.DayOfWeek = System.DayOfWeek.Sunday;
                patternInstance2DaySpecifier(olPattern, ds);
                rp.ByDay.Add(ds);
            }
            if ((weekdays & OlDaysOfWeek.olMonday) != 0)
            {
                DaySpecifier ds = new DaySpecifier();
                ds.DayOfWeek = System.DayOfWeek.Monday;
                patternInstance2DaySpecifier(olPattern, ds);
                rp.ByDay.Add(ds);
            }
            if ((weekdays & OlDaysOfWeek.olTuesday) != 0)
            {
                DaySpecifier ds = new DaySpecifier();
                ds.DayOfWeek = System.DayOfWeek.Tuesday;
                patternInstance2DaySpecifier(olPattern, ds);
                rp.ByDay.Add(ds);
            }
            if ((weekdays & OlDaysOfWeek.olWednesday) != 0)
            {
                DaySpecifier ds = new DaySpecifier();
                ds.DayOfWeek = System.DayOfWeek.Wednesday;
                patternInstance2DaySpecifier(olPattern, ds);
                rp.ByDay.Add(ds);
            }
            if ((weekdays & OlDaysOfWeek.olThursday) != 0)
            {
                DaySpecifier ds = new DaySpecifier();
                ds.DayOfWeek = System.DayOfWeek.Thursday;
                patternInstance2DaySpecifier(olPattern, ds);
                rp.ByDay.Add(ds);
            }
            if ((weekdays & OlDaysOfWeek.olFriday) != 0)
            {
                DaySpecifier ds = new DaySpecifier();
                ds.DayOfWeek = System.DayOfWeek.Friday;
                patternInstance2DaySpecifier(olPattern, ds);
                rp.ByDay.Add(ds);
            }
            if ((weekdays & OlDaysOfWeek.olSaturday) != 0)
            {
                DaySpecifier ds = new DaySpecifier();
                ds.DayOfWeek = System.DayOfWeek.Saturday;
                patternInstance2DaySpecifier(olPattern, ds);
                rp.ByDay.Add(ds);
            }
        }
        /// <summary>
        /// Outlook Instance 1 to 4 maps to the same RRULE ordinal, and 5 maps to -1 (last). Any
        /// other Instance, such as 0, leaves Num as the DaySpecifier was created.
        /// </summary>
        private static void patternInstance2DaySpecifier(RecurrencePattern olPattern, DaySpecifier ds)
        {
            if (olPattern.Instance > 0 && olPattern.Instance < 5)
            {
                ds.Num = olPattern.Instance;
            }
            else if (olPattern.Instance == 5)
            {
                ds.Num = -1;
            }
        }

        private static void ol2gWeekly(RecurrencePattern olPattern, RRULE rp)
        {
            convertWeekDays(olPattern, rp);
        }


        private static void ol2gMonthlyDate(RecurrencePattern olPattern, RRULE rp)
        {
            // Only the single DayOfMonth is added, so a monthly Outlook pattern becomes one
            // BYMONTHDAY value.
            rp.ByMonthDay.Add(olPattern.DayOfMonth);
        }

        private static void ol2gMonthlyDay(RecurrencePattern olPattern, RRULE rp)
        {
            convertWeekDays(olPattern, rp);
        }
        private static void ol2gYearlyDate(RecurrencePattern olPattern, RRULE rp)
        {
            rp.ByMonthDay.Add(olPattern.DayOfMonth);
            rp.ByMonth.Add(olPattern.MonthOfYear);
        }
        private static void ol2gYearlyDay(RecurrencePattern olPattern, RRULE rp)
        {
            // Weekdays come from the mask with the Instance ordinal, and the month comes from
            // MonthOfYear. Example: the last Friday of March becomes BYDAY=-1FR;BYMONTH=3.
            convertWeekDays(olPattern, rp);
            rp.ByMonth.Add(olPattern.MonthOfYear);
        }

        /// <summary>
        /// Builds an RRULE from an Outlook pattern: end condition first, then interval, then
        /// frequency and BY parts chosen by recurrence type. Types not listed below throw, so the
        /// caller gets no partial rule.
        /// </summary>
        public static RRULE olRecurrence2GRecurrence(RecurrencePattern olPattern)
        {
            RRULE rp = new RRULE();
            // A pattern with an end uses COUNT when Occurrences is non-zero, and otherwise UNTIL
            // from PatternEndDate. A pattern with no end date sets neither.
            if (!olPattern.NoEndDate)
            {
                if (olPattern.Occurrences != 0)
                {
                    rp.Count = olPattern.Occurrences;
                }
                else
                {
                    rp.Until = new iCalDateTime(olPattern.PatternEndDate);
                }
            }
            rp.Interval = olPattern.Interval;

            OlRecurrenceType recurrenceType = olPattern.RecurrenceType;

            if (recurrenceType == OlRecurrenceType.olRecursDaily)
            {
                rp.Frequency = FrequencyType.Daily;

            }
            else if (recurrenceType == OlRecurrenceType.olRecursWeekly)
            {

                rp.Frequency = FrequencyType.Weekly;
                ol2gWeekly(olPattern, rp);

            }
            else if (recurrenceType == OlRecurrenceType.olRecursMonthly)
            {
                rp.Frequency = FrequencyType.Monthly;
                ol2gMonthlyDate(olPattern, rp);


            }
            else if (recurrenceType == OlRecurrenceType.olRecursMonthNth)
            {
                rp.Frequency = FrequencyType.Monthly;
                ol2gMonthlyDay(olPattern, rp);

            }
            else if (recurrenceType == OlRecurrenceType.olRecursYearly)
            {
                // The Outlook yearly interval is divided by 12 with integer division. Example: 12
                // becomes INTERVAL=1 and 24 becomes 2. GRecurrence2OlRecurrence multiplies by 12
                // on the way back.
                rp.Interval = olPattern.Interval / 12;
                rp.Frequency = FrequencyType.Yearly;
                ol2gYearlyDate(olPattern, rp);

            }
            else if (recurrenceType == OlRecurrenceType.olRecursYearNth)
            {
                rp.Interval = olPattern.Interval / 12;
                rp.Frequency = FrequencyType.Yearly;
                ol2gYearlyDay(olPattern, rp);
            }
            else
            {
                throw new Exception("Outlook recurrent pattern not supported");
            }
            return rp;

        }
        #endregion

        #region convert one entry from Google to Outlook

        /// <summary>
        /// Returns the Email of the first participant whose Rel is the organizer relation, or null
        /// when no participant has it.
        /// </summary>
        public static string getOrganizerEmail(EventEntry entry)
        {
            foreach (Who who in entry.Participants)
            {
                String rel = who.Rel;
                if ("http://schemas.google.com/g/2005#event.organizer".Equals(rel))
                {
                    return who.Email;
                }
            }
            return null;
        }

        /**
          * Add participants to outlook to outlook item
          */
        private static void transferEntryAttendees(EventEntry entry, AppointmentItem item)
        {
            // Recipients other than the current user are removed first, so an update re-adds
            // rather than duplicates them.
            if (entry.Participants.Count > 0)
            {
                // when primary recipient
                for (int i = item.Recipients.Count; i > 0; i--)
                {
                    // The loop runs from Count down to 1 because Recipients is indexed from 1 and
                    // Remove(i) shifts the later items down. Counting upward would skip the
                    // recipient that moves into slot i.
                    Recipient recipient = item.Recipients[i];
                    {
                        String emailString = OLUtils.emailFromRecipient(recipient);
                        // Recipients without a resolvable address are kept, as are those matching
                        // the current user, so the account holder survives the rebuild.
                        if (emailString != null)
                        {
                            if (!LorraNo.Common.AccountManager.instance.isCurrentUser(emailString))
                            {
                                item.Recipients.Remove(i);

                            }

                        }
                    }

                }
            }

            String gmail = LorraNo.Catalog.Property.getStringProperty("gmail");

            foreach (Who who in entry.Participants)
            {
                // A participant is skipped only when it is both the current user and the
                // configured gmail address. A current-user address that differs from gmail is
                // still added below, as organizer.
                if (LorraNo.Common.AccountManager.instance.isCurrentUser(who.Email)
                    && who.Email.Equals(gmail))
                {
                    // skip the account itself

                }
                else
                {

                    Microsoft.Office.Interop.Outlook.Recipient recipient = item.Recipients.Add(who.Email);

                    // The current user is marked organizer, and continue skips the attendee-type
                    // mapping, so that type is never overwritten as required or optional.
                    if (LorraNo.Common.AccountManager.instance.isCurrentUser(who.Email))
                    {
                        recipient.Type = (int)OlMeetingRecipientType.olOrganizer;
                        continue;
                    }
                    // A missing attendee type defaults to required. A type that is neither
                    // required nor optional leaves whatever type Recipients.Add assigned.
                    if (who.Attendee_Type == null)
                    {
                        recipient.Type = (int)OlMeetingRecipientType.olRequired;
                    }
                    else
                    {
                        if ("http://schemas.google.com/g/2005#event.required" == who.Attendee_Type.Value)
                        {
                            recipient.Type = (int)OlMeetingRecipientType.olRequired;
                        }
                        else if ("http://schemas.google.com/g/2005#event.optional" == who.Attendee_Type.Value)
                        {
                            recipient.Type = (int)OlMeetingRecipientType.olOptional;
                        }
                    }
                }

            }

            // resolve recipients
            item.Recipients.ResolveAll();
        }

        private static void checkOrganizer(AppointmentItem item)
        {

        }



        /// <summary>
        /// Copies the earliest When of the entry into a single Outlook item. Recurring items are
        /// not touched here, because their times are set through the recurrence pattern. An entry
        /// with no times returns without changes.
        /// </summary>
        private static void transferTimes(EventEntry entry, AppointmentItem item)
        {
            // Any failure while setting the times is logged and swallowed, so eventEntry2OlEvent
            // goes on copying the remaining fields.
            try
            {

                When eventTime = EventConverter.findEntryStartTime(entry);

                if (eventTime == null)
                {
                    return;
                }

                // eventTime is non-null only when Times has at least one element, so the decision
                // here rests on whether the item recurs.
                if (entry.Times.Count > 0 && !item.IsRecurring)
                {

                    item.Start = eventTime.StartTime;
                    item.End = eventTime.EndTime;
                    item.AllDayEvent = eventTime.AllDay;

                }

            }
            catch (Exception e)
            {
                Log.error("transferTimes:" + e.Message);
                Log.error("transferTimes:" + e.StackTrace);
            }
        }

        /**
         * Tranfer items
         */
        public static void eventEntry2OlEvent(EventEntry entry, AppointmentItem item, bool isUpdate)
        {
            // Times are set before the recurrence steps further down, so a single item gets its
            // Start and End while it still reports IsRecurring as false.
            transferTimes(entry, item);

            item.Subject = entry.Title.Text;
            // A null Content leaves the existing body. A null entry Reminder likewise leaves the
            // Outlook reminder minutes as they are.
            if (entry.Content != null)
            {
                item.Body = entry.Content.Content;
            }

            if (entry.Locations.Count > 0)
            {
                item.Location = entry.Locations[0].ValueString;
            }

            transferEntryAttendees(entry, item);

            if (entry.Reminder != null)
            {
                item.ReminderMinutesBeforeStart = entry.Reminder.Minutes;
            }

            // Add recurrence information
            // sync clear case
            if (item.IsRecurring && entry.Recurrence == null)
            {
                item.ClearRecurrencePattern();
            }
            if (entry.Recurrence != null)
            {
                RecurrencePattern olPattern = item.GetRecurrencePattern();
                // Failures while converting the rule are logged and passed on, so the caller saves
                // no half-written pattern.
                try
                {
                    GRecurrence2OlRecurrence(entry, olPattern, isUpdate);
                }
                catch (Exception e)
                {
                    Log.error(e.Message);
                    Log.error(e.StackTrace);
                    throw;
                }
            }

        }

        private static void g2olDaily(RRULE rp, RecurrencePattern olPattern)
        {
            olPattern.RecurrenceType = OlRecurrenceType.olRecursDaily;

        }
        private static void g2olWeekly(RRULE rp, RecurrencePattern olPattern)
        {
            olPattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
            // Every weekday in BYDAY goes into the mask, and any ordinals on the days are not used
            // for weekly patterns.
            olPattern.DayOfWeekMask = OlDaysOfWeekMask(rp);

        }
        private static void g2olMonthlyByDate(RRULE rp, RecurrencePattern olPattern)
        {
            olPattern.RecurrenceType = OlRecurrenceType.olRecursMonthly;
            // Only the first BYMONTHDAY value is used. Example: BYMONTHDAY=5,20 gives DayOfMonth
            // 5.
            olPattern.DayOfMonth = rp.ByMonthDay[0];
        }

        /// <summary>
        /// ORs one Outlook day flag per BYDAY entry. Example: MO,WE,FR gives
        /// olMonday|olWednesday|olFriday. An empty ByDay gives 0, and repeated days set the same
        /// bit once.
        /// </summary>
        private static OlDaysOfWeek OlDaysOfWeekMask(RRULE rp)
        {
            OlDaysOfWeek weekdays = 0;

            for (int i = 0; i < rp.ByDay.Count; i++)
            {
                DaySpecifier ds = rp.ByDay[i];
                if (ds.DayOfWeek == System.DayOfWeek.Sunday)
                {
                    weekdays |= OlDaysOfWeek.olSunday;

                }
                else if (ds.DayOfWeek == System.DayOfWeek.Monday)
                {
                    weekdays |= OlDaysOfWeek.olMonday;
                }
                else if (ds.DayOfWeek == System.DayOfWeek.Tuesday)
                {
                    weekdays |= OlDaysOfWeek.olTuesday;
                }
                else if (ds.DayOfWeek == System.DayOfWeek.Wednesday)
                {
                    weekdays |= OlDaysOfWeek.olWednesday;
                }
                else if (ds.DayOfWeek == System.DayOfWeek.Thursday)
                {
                    weekdays |= OlDaysOfWeek.olThursday;
                }
                else if (ds.DayOfWeek == System.DayOfWeek.Friday)
                {
                    weekdays |= OlDaysOfWeek.olFriday;
                }
                else if (ds.DayOfWeek == System.DayOfWeek.Saturday)
                {
                    weekdays |= OlDaysOfWeek.olSaturday;
                }
                else
                {
                    throw new Exception("Invalid Weekday");
                }
            }
            return weekdays;
        }

        /// <summary>
        /// The Instance comes from the first BYDAY entry only, while the mask takes every day
        /// listed. Example: BYDAY=2MO gives olRecursMonthNth with Instance 2 and Monday.
        /// </summary>
        private static void g2olMonthlyByWeekDay(RRULE rp, RecurrencePattern olPattern)
        {
            DaySpecifier ds = rp.ByDay[0];
            olPattern.RecurrenceType = OlRecurrenceType.olRecursMonthNth;
            DaySpecifier2PatternInstance(ds, olPattern);
            olPattern.DayOfWeekMask = OlDaysOfWeekMask(rp);
        }

        /// <summary>
        /// BYDAY is checked before BYMONTHDAY, so a rule carrying both becomes a weekday-of-month
        /// pattern. A monthly rule with neither throws.
        /// </summary>
        private static void g2olMonthly(RRULE rp, RecurrencePattern olPattern)
        {

            if (rp.ByDay.Count > 0)
            {
                g2olMonthlyByWeekDay(rp, olPattern);
            }
            else if (rp.ByMonthDay.Count > 0)
            {
                g2olMonthlyByDate(rp, olPattern);
            }
            else
            {
                throw new Exception("Unsupport Monthly Google recurrence");
            }
        }

        /// <summary>
        /// Reverses patternInstance2DaySpecifier: Num 1 to 4 is copied and -1 becomes Instance 5.
        /// Values such as 0, 5 or -2 leave Instance unchanged.
        /// </summary>
        private static void DaySpecifier2PatternInstance(DaySpecifier ds, RecurrencePattern olPattern)
        {
            if (ds.Num > 0 && ds.Num < 5)
            {
                olPattern.Instance = ds.Num;
            }
            else if (ds.Num == -1)
            {
                olPattern.Instance = 5;
            }
        }

        private static void g2olYearlyByWeekDay(RRULE rp, RecurrencePattern olPattern)
        {

            DaySpecifier ds = rp.ByDay[0];
            olPattern.RecurrenceType = OlRecurrenceType.olRecursYearNth;
            DaySpecifier2PatternInstance(ds, olPattern);
            olPattern.DayOfWeekMask = OlDaysOfWeekMask(rp);
            // Only the first BYMONTH value is used, and the rule needs at least one. Example:
            // BYMONTH=3;BYDAY=-1FR gives March, last Friday.
            olPattern.MonthOfYear = rp.ByMonth[0];
        }

        private static void g2olYearlyByDate(RRULE rp, RecurrencePattern olPattern)
        {
            olPattern.RecurrenceType = OlRecurrenceType.olRecursYearly;
            olPattern.DayOfMonth = rp.ByMonthDay[0];
            olPattern.MonthOfYear = rp.ByMonth[0];
        }

        /**
         * @return true OK
         */
        private static bool g2olYearly(RRULE rp, RecurrencePattern olPattern)
        {
            olPattern.RecurrenceType = OlRecurrenceType.olRecursYearly;
            if (rp.ByDay.Count > 0)
            {
                g2olYearlyByWeekDay(rp, olPattern);
                return true;
            }
            else if (rp.ByMonthDay.Count > 0)
            {
                g2olYearlyByDate(rp, olPattern);
                return true;
            }



            return false;
        }

        /**
         * The start time of google event entry may have have multiple times
         * 
         */
        public static When findEntryStartTime(EventEntry entry)
        {
            When startTime = null;
            for (int i = 0; i < entry.Times.Count; i++)
            {
                if (startTime == null)
                {
                    startTime = entry.Times[i];
                }
                else
                {

                    DateTime firstSTime = startTime.StartTime;

                    if (firstSTime.CompareTo(entry.Times[i].StartTime) > 0)
                    {
                        startTime = entry.Times[i];
                    }
                }
            }
            return startTime;
        }

        /// <summary>
        /// Splits the recurrence text on LF, and Trim removes the CR left by CRLF endings. It
        /// returns the first line that starts with "RRULE", keeping the "RRULE:" prefix. Example:
        /// "DTSTART;...\r\nRRULE:FREQ=WEEKLY;BYDAY=MO\r\n" gives "RRULE:FREQ=WEEKLY;BYDAY=MO". It
        /// returns an empty string when no such line exists.
        /// </summary>
        public static string extractRule(string recurrence)
        {
            string[] split = recurrence.Split('\n');
            foreach (string piece in split)
            {
                string pieceTrim = piece.Trim();
                if (pieceTrim.StartsWith("RRULE"))
                    return pieceTrim;
            }
            return "";
        }

        /**
         * Add recurrence information
         */
        public static void GRecurrence2OlRecurrence(EventEntry entry, RecurrencePattern olPattern, bool isUpdate)
        {

            String grule = extractRule(entry.Recurrence.Value);
            RRULE rp = new RRULE(grule);
            FrequencyType freq = rp.Frequency;


            When eventTime = EventConverter.findEntryStartTime(entry);

            if (eventTime != null)
            {
                olPattern.StartTime = eventTime.StartTime;
                olPattern.EndTime = eventTime.EndTime;
            }


            // UNTIL wins over COUNT. A rule with neither, or with COUNT 0, is written as having no
            // end date.
            if (rp.Until != null)
            {
                // the series ends on the UNTIL date
                olPattern.PatternEndDate = rp.Until.Value;
            }
            else if (rp.Count > 0)
            {
                olPattern.Occurrences = rp.Count;
            }
            else
            {
                olPattern.NoEndDate = true;
            }

            // For non-yearly rules the Outlook interval is set only on create, so an update keeps
            // the item's existing interval. Yearly rules always set it below.
            if (!isUpdate)
            {
                olPattern.Interval = rp.Interval;
            }



            if (FrequencyType.Daily == freq)
            {
                g2olDaily(rp, olPattern);
            }
            else if (FrequencyType.Weekly == freq)
            {
                g2olWeekly(rp, olPattern);
            }
            else if (FrequencyType.Monthly == freq)
            {
                g2olMonthly(rp, olPattern);
            }
            else if (FrequencyType.Yearly == freq)
            {
                // When the yearly rule names no day, the day and month fall back to the event's
                // start. Example: a start of 14 July gives DayOfMonth 14 and MonthOfYear 7.
                if (!g2olYearly(rp, olPattern) && eventTime != null)
                {
                    olPattern.DayOfMonth = eventTime.StartTime.Day;
                    olPattern.MonthOfYear = eventTime.StartTime.Month;

                }
                // The Outlook yearly interval is in months, so INTERVAL=2 becomes 24. This
                // reverses the division in olRecurrence2GRecurrence.
                olPattern.Interval = rp.Interval * 12;
            }
            else
            {
                Log.warn("Unsupported Google recurrence type:" + freq);

                throw new Exception("Unsupported Google recurrence type:" + freq);
            }
        }
#endregion

        #region MD5 SIGNATURES for Google Event and Outlook Event

        /// <summary>
        /// Only the RRULE line goes into a signature, so changes to the DTSTART or DTEND text of a
        /// recurrence do not change the hash by themselves.
        /// </summary>
        public static void appendGRecurrenceComponent(Recurrence recurrence, StringBuilder buffer)
        {
            string grule = extractRule(recurrence.Value);
            buffer.Append(grule);
        }


        private static void appendTimeComponents(DateTime dt, StringBuilder buffer)
        {
            // The fields are zero padded, so different dates never give the same text. Seconds are
            // not included.
            buffer.Append(dt.Year);
            buffer.Append(dt.Month.ToString("00"));
            buffer.Append(dt.Day.ToString("00"));
            buffer.Append(dt.Hour.ToString("00"));
            buffer.Append(dt.Minute.ToString("00"));
        }

        /// <summary>
        /// For a recurring item, the pattern start and end dates are appended before the item's own
        /// start and end, giving four time blocks. A single item gives two.
        /// </summary>
        public static void addItemTimeComponent(AppointmentItem item, StringBuilder buffer)
        {
            if (item.IsRecurring)
            {
                RecurrencePattern olPattern = item.GetRecurrencePattern();
                appendTimeComponents(olPattern.PatternStartDate, buffer);
                appendTimeComponents(olPattern.PatternEndDate, buffer);

            }
            appendTimeComponents(item.Start , buffer);
                appendTimeComponents(item.End , buffer);
        }


        /// <summary>
        /// Hashes the item's full content: the entry-style buffer from its converted form, plus the
        /// item's own times. For a recurring item the converted entry has no When, so its times
        /// come only from addItemTimeComponent.
        /// </summary>
        public static string itemMd5(AppointmentItem item)
        {

            EventEntry entry = new EventEntry();
            EventConverter.olEvent2EventEntry(item, entry);


            StringBuilder buffer = entryMd5Buffer(entry);
            addItemTimeComponent(item, buffer);


            return OLUtils.calculateMD5Hash(buffer.ToString());

        }

        /**
         * Calcule MD5 without information of sender
         */
        public static string itemSigMd5(AppointmentItem item)
        {

            EventEntry entry = new EventEntry();
            EventConverter.olEvent2EventEntry(item, entry);


            return entrySigMd5(entry);
        }

         /**
         * Title, recurrence, start time
         */
        private static StringBuilder entrySigMd5Buffer(EventEntry entry)
        {
            StringBuilder buffer = new StringBuilder(100);


            // Ignore null pointer here
            buffer.Append(entry.Title.Text.Trim());

            if (entry.Recurrence != null)
            {
                appendGRecurrenceComponent(entry.Recurrence, buffer);
            }

            if (entry.Times.Count > 0)
            {
                When time = findEntryStartTime(entry);
                appendTimeComponents(time.StartTime, buffer);

                // AllDay is appended as the bool's text form, so the same time with the all-day
                // flag changed gives a different signature.
                buffer.Append(time.AllDay);
            }

            return buffer;
        }

        /**
         * Signature does not contains sender and local time
         */
        public static string entrySigMd5(EventEntry entry)
        {
            StringBuilder buffer = entrySigMd5Buffer(entry);

            return OLUtils.calculateMD5Hash(buffer.ToString());
        }

        /// <summary>
        /// The full text is the untrimmed title, body, first location, RRULE line, earliest start
        /// and end, AllDay, and reminder minutes, in that fixed order. Changing the order or adding
        /// fields changes every stored hash.
        /// </summary>
        private static StringBuilder entryMd5Buffer(EventEntry entry)
        {
            StringBuilder buffer = new StringBuilder(400);


            buffer.Append(entry.Title.Text);

            if (entry.Content != null)
            {
                buffer.Append(entry.Content.Content);
            }

            if (entry.Locations.Count > 0)
            {
                buffer.Append(entry.Locations[0].ValueString);
            }


            if (entry.Recurrence != null)
            {

                appendGRecurrenceComponent(entry.Recurrence, buffer);
            }

            if (entry.Times.Count > 0)
            {
                When time = findEntryStartTime(entry);
                appendTimeComponents(time.StartTime, buffer);
                appendTimeComponents(time.EndTime, buffer);

                buffer.Append(time.AllDay);
            }

            if(entry.Reminder != null){
                buffer.Append(entry.Reminder.Minutes); 
            }


            return buffer;
        }
       
        /// <summary>
        /// Returns the MD5 of the full entry buffer. For the same content this matches itemMd5 only
        /// where addItemTimeComponent adds nothing different.
        /// </summary>
        public static string entryMd5(EventEntry entry)
        {

            StringBuilder buffer = entryMd5Buffer(entry);

            return OLUtils.calculateMD5Hash(buffer.ToString());
        }

        #endregion

    }
}
