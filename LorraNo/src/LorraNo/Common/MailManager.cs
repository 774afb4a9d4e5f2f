/*
 * Converts Outlook mail, meeting and appointment items into catalog MailInfo objects. Each
 * converter resolves the sender to a Contact, then passes subject, entry id, timestamp and
 * recipients to createMailInfo. That method adds recipient contacts, skipping the current user,
 * and fills reminderTime from the mail_reminder table through a catalog that is disposed when
 * done. Contacts come from Contact.getContact, with a new Contact used as a fallback so callers
 * never get null from getContactNoNull.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using LorraNo.Catalog;
using LorraNo.Helpers;
using Exception = System.Exception;

namespace LorraNo.Common
{
    public class MailManager
    {
        /// <summary>
        /// Single shared instance; the private constructor stops other instances from being
        /// created.
        /// </summary>
        static MailManager inst = new MailManager();

        private MailManager()
        {
        }

        public static MailManager instance { get { return inst; } }

        private static Catalog.MailInfo createMailInfo(String subject, String entryId, long timeStamp,
                                                Catalog.Contact sender, Recipients recipients)
        {
                      
            Catalog.MailInfo info = new Catalog.MailInfo(subject, entryId, timeStamp);
            info.sender = sender;

            // When the current user sent the item, the first other recipient replaces the sender:
            // mail sent by the user to a and b ends with a as sender and a, b as recipients.
            bool isCurrent = false;
            if (sender != null && AccountManager.instance.isCurrentUser(sender.email))
            {
                isCurrent = true;
            }

            foreach (Recipient r in recipients)
            {
                try
                {
                    String email = OLUtils.emailFromRecipient(r);
                    // Recipients without a resolvable address, and the current user's own address,
                    // are left out of the recipient list.
                    if (email == null || AccountManager.instance.isCurrentUser(email))
                        continue;
                    String name = r.Name;
                    Catalog.Contact contact = getContactNoNull(email, name, true);
                    info.addRecipient(contact);
                    if (isCurrent)
                    {
                        info.sender = contact;
                        isCurrent = false;
                    }
                }
                catch (Exception e)
                {
                    // A recipient that fails is logged and skipped, so one bad entry does not drop
                    // the whole MailInfo.
                    Log.error("createMailInfo:" + e.Message);
                }
                
            }

            SingleMailReminderFetcher fetcher = new SingleMailReminderFetcher();
            // Single quotes are doubled so the entry id stays inside the SQL string literal; a
            // null id is formatted as an empty string.
            String safeEntryId = info.entryId == null ? null : info.entryId.Replace("'", "''");
            String sql = String.Format("SELECT id, entry_id ,appt_id,time FROM mail_reminder WHERE entry_id='{0}'", safeEntryId);
            // Disposing the catalog at the end of the block runs its releaseLock.
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                catalog.fetch(fetcher, sql);
                if (fetcher.objectExists())
                {
                    MailReminder r = (MailReminder)fetcher.getCalObject();
                    info.reminderTime = r.time;
                }
                return info;
            }
        }

        public static String extractNameFromMailItem(MailItem item)
        {
            String email = OLUtils.GetSenderSMTPAddress(item);
            return extractNameFromMailItem(item, email);
        }

        /// <summary>
        /// Falls back from SenderName to SentOnBehalfOfName when the name is empty or equals the
        /// address, then to the address itself.
        /// </summary>
        public static String extractNameFromMailItem(MailItem item, String senderEmail)
        {
            String name = item.SenderName;
            if (name == null || name.Length == 0 || name.Equals(senderEmail))
                name = item.SentOnBehalfOfName;
            if (name == null || name.Length == 0)
                name = senderEmail;
            return name;
        }
    
        private static Catalog.Contact getContactNoNull(String email, String name, bool addContact)
        {
            // Contact.getContact may return null; a Contact built from the same address and name
            // is returned instead.
            Catalog.Contact contact = Catalog.Contact.getContact(email, name, addContact);
            if (contact == null)
            {
                contact = new Catalog.Contact(email, name);
            }
            return contact;
        }

        public static Catalog.Contact contactFromItem(MailItem item)
        {
            return contactFromItem(item, true);
        }
        
        /// <summary>
        /// Returns null when no sender address can be found, so callers of this overload must
        /// handle a null contact.
        /// </summary>
        public static Catalog.Contact contactFromItem(MailItem item, bool addContact)
        {
            String email = OLUtils.GetSenderSMTPAddress(item);
            String name = extractNameFromMailItem(item, email);
            if( name == null ) {
            	name = email;
            }            
            if( email == null )
            {            
                return null;
            }
            return getContactNoNull(email, name, addContact);
        }

        public static Catalog.MailInfo mailItemToMailInfo(MailItem item)
        {
            Catalog.Contact sender = contactFromItem(item);

            String subject = item.ConversationTopic;
            String entryId = item.EntryID;
            // Mail items are stamped with their received time, converted to seconds.
            long tStamp = Helpers.TimeConverter.dateTimeToSecond(item.ReceivedTime);
            return createMailInfo(subject, entryId, tStamp, sender, item.Recipients);
        }

        public static Catalog.MailInfo meetingItemToMailInfo(MeetingItem item)
        {
            String email = OLUtils.GetSenderSMTPAddress(item);
            String name = item.SenderName;
            Catalog.Contact sender = getContactNoNull(email, name, true);

            String subject = item.Subject;
            String entryId = item.EntryID;
            long tStamp = Helpers.TimeConverter.dateTimeToSecond(item.ReceivedTime);
            return createMailInfo(subject, entryId, tStamp, sender, item.Recipients);
        }

        public static Catalog.MailInfo appointmentItemToMailInfo(AppointmentItem item)
        {
            // A missing owner address becomes an empty string, so a contact is still built from
            // the organizer name.
            String email = OLUtils.getAppointmentOwnerEmail(item);
            if (email == null)
                email = "";
            String name = item.Organizer;
            Catalog.Contact sender = getContactNoNull(email, name, true);

            String subject = item.Subject;
            String entryId = item.EntryID;
            // Appointments are stamped with their creation time, not a received time.
            long tStamp = Helpers.TimeConverter.dateTimeToSecond(item.CreationTime);
            return createMailInfo(subject, entryId, tStamp, sender, item.Recipients);
        }
    
    }
}
