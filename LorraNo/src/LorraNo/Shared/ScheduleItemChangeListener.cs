/*
 * Keeps the embedded web page in step with an appointment being edited. itemChanged receives the
 * name of each changed property, and for start, end, all-day or attendee changes it sends the new
 * times or attendee list through BrowserCmdSender. MD5 fingerprints of the last seen times and
 * attendee emails stop calls when a property event arrives without a real change.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;

using LorraNo.Common;
using LorraNo.Catalog;
using LorraNo.Helpers;

namespace LorraNo.Shared
{
    public class ScheduleItemChangeListener : ItemChangeListener
    {
        private String lastAttendeesMd5;
        private String lastTimeMd5;

        private AppointmentItem item;
        private BrowserCmdSender cmdSender;

        public ScheduleItemChangeListener(AppointmentItem item, WebBrowser targetBrowser)
        {
            this.item = item;
            cmdSender = new BrowserCmdSender(targetBrowser);

            // Starting from the hash of an empty string means an item that begins with no
            // attendees reports no change until one is added. lastTimeMd5 starts from the item's
            // current times.
            lastAttendeesMd5 = OLUtils.calculateMD5Hash("");
            lastTimeMd5 = calculateTimeMd5();
        }

        public void updateItemTimes()
        {
            String startString = TimeConverter.dateTimeToAbsoluteString(item.Start);
            String endString = TimeConverter.dateTimeToAbsoluteString(item.End) ?? "";
            cmdSender.invokeCall(BrowserCmdSender.SET_CURRENT_EVENT_DATE_TIME, new String[2] { startString, endString });
        }

        public void updateAllDay()
        {
            String startTmp, endTmp;
            if (item.AllDayEvent)
            {
                startTmp = TimeConverter.dateTimeToAbsoluteString(item.Start.Date);
                // An all-day item is sent as midnight of its start date through 24 hours later,
                // whatever End holds.
                endTmp = TimeConverter.dateTimeToAbsoluteString(item.Start.Date.AddHours(24));
            }
            else
            {
                startTmp = TimeConverter.dateTimeToAbsoluteString(item.Start);
                endTmp = TimeConverter.dateTimeToAbsoluteString(item.End);
            }
            cmdSender.invokeCall(BrowserCmdSender.SET_CURRENT_EVENT_DATE_TIME, new String[2] { startTmp, endTmp });
        }

        private bool attendeesChanged()
        {
            var buffer = new System.Text.StringBuilder(200);
            // Every recipient is hashed, not only required ones, and recipients without an email
            // are left out.
            foreach (Recipient recipient in item.Recipients)
            {
                String email = OLUtils.emailFromRecipient(recipient);
                if (email != null)
                {
                    buffer.Append(email);
                }
            }

            // The emails are joined with no separator, so reordering recipients also changes the
            // hash.
            var attendeesMd5 = OLUtils.calculateMD5Hash(buffer.ToString());
            // Removing every attendee is a change too; the empty list hashes as the initial value.
            if (attendeesMd5.Equals(lastAttendeesMd5))
            {
                return false;
            }
            else
            {
                lastAttendeesMd5 = attendeesMd5;
                return true;
            }
        }

        private void updateAttendees()
        {
            try
            {
                String attendees = OLUtils.appointmentItemToString(item);
                cmdSender.invokeCall(BrowserCmdSender.UPDATE_CURRENT_EVENT_ATTENDEES,
                    new String[1] { attendees });
            }
            catch (System.Exception e)
            {
                Log.error("updateAttendees:" + e.Message);
            }
        }

        private String calculateTimeMd5()
        {
            // Start, End and AllDayEvent are joined as text, so the hash changes when any one of
            // the three changes.
            var timeText = item.Start.ToString()
                + item.End.ToString()
                + item.AllDayEvent.ToString();
            return OLUtils.calculateMD5Hash(timeText);
        }

        private bool timesChanged()
        {
            String timeMd5 = calculateTimeMd5();

            if (lastTimeMd5.Equals(timeMd5))
            {
                return false;
            }
            else
            {
                lastTimeMd5 = timeMd5;
                return true;
            }
        }

        /// <summary>
        /// Start and End share one fingerprint, so if both events follow a single edit, only the
        /// first sends. AllDayEvent always sends and does not refresh lastTimeMd5, so the next
        /// Start or End event resends the times. Other property names are ignored, and a null name
        /// throws.
        /// </summary>
        public void itemChanged(String propertyName)
        {
            if (propertyName.Equals("Start"))
            {
                if (timesChanged())
                {
                    updateItemTimes();
                }
            }
            else if (propertyName.Equals("End"))
            {
                if (timesChanged())
                {
                    updateItemTimes();
                }
            }
            else if (propertyName.Equals("AllDayEvent"))
            {
                updateAllDay();
            }
            else if (propertyName.Equals("RequiredAttendees"))
            {
                if (attendeesChanged())
                {
                    updateAttendees();
                }
            }
        }
    }
}
