/*
 * Receives Outlook appointments from the enumerator and adds the accepted ones to the syncer's
 * Outlook maps. The syncer's startTime and calClient must be set before it is built, because the
 * constructor fixes a window in seconds from startTime to one year later. An item is rejected if
 * it has no subject, is private, falls outside the window, or lists the current Google user among
 * its recipients.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using LorraNo.Common;
using LorraNo.Helpers;

namespace LorraNo.GData
{
    public class OLEventReceiver :EventListener
    {
        private OL2GCalSyncer syncer;
        private long startTime;
        private long endTime;

        public OLEventReceiver(OL2GCalSyncer syncer)
        {
            this.syncer = syncer;
            // Both bounds are computed once here, so a later change to syncer.startTime does not
            // affect this receiver.
            this.startTime = TimeConverter.dateTimeToSecond(syncer.startTime);
            this.endTime = TimeConverter.dateTimeToSecond(syncer.startTime.AddYears(1));
        }
        
        private bool acceptItem(AppointmentItem item)
        {
            string subject = item.Subject;
            if (subject == null || subject.Length == 0 || item.Sensitivity == OlSensitivity.olPrivate)
                return false;

            // For a recurring item only the pattern end is checked. A series with no end date, or
            // ending after startTime, is kept whenever it began.
            if (item.IsRecurring)
            {
                RecurrencePattern p = item.GetRecurrencePattern();
                if (!p.NoEndDate)
                {
                    long end = TimeConverter.dateTimeToSecond(p.PatternEndDate);
                    if (end < this.startTime)
                        return false;
                }                              
            }
            else
            {
                long start = TimeConverter.dateTimeToSecond(item.Start);                
                // Single appointments must start inside the window: one that started an hour
                // before startTime is rejected.
                if (start < this.startTime || start > this.endTime)
                    return false;  
            }            
           
            // Both addresses are lower-cased, so the comparison ignores case.
            string currentUserEmail = syncer.calClient.userMail.ToLower();            
            foreach (Recipient rec in item.Recipients) {                
                string email = OLUtils.emailFromRecipient(rec);  
                if (email != null && email.ToLower().Equals(currentUserEmail))
                    return false;
            }
                     
            return true;
        }

        public bool processItem(AppointmentItem item)
        {
            if (acceptItem(item))
            {
                // The first item delivered for an id is kept, and only the first item with a given
                // signature enters the signature map.
                if (!syncer.id2olEvents.ContainsKey(item.GlobalAppointmentID))
                {
                    syncer.id2olEvents.Add(item.GlobalAppointmentID, item);
                    string sig = EventConverter.itemSigMd5(item);
                    if (!syncer.sigmd52olEvents.ContainsKey(sig))
                    {
                        syncer.sigmd52olEvents.Add(sig, item);
                    }
                }
            }                                   
            if (StateControl.instance.stop)
            {
                // A stop request is reported by throwing rather than by a false return.
                throw new Exception("Process terminated");
            }
            return true;
        }
    }
}
