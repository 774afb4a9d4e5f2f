/*
 * Exposes Outlook, the local contact and settings catalog, and file and browser helpers as
 * COM-visible methods whose results are strings or booleans. Each catalog-backed method opens its
 * own DBCatalog in a using block, runs SQL or object updates, and closes it before returning.
 * Methods that touch meetings or mail use the Outlook NameSpace given to the constructor, and the
 * attendee and current-event methods cast the item passed at construction to an AppointmentItem.
 * Several methods end by raising a flag on the shared StateControl singleton instead of doing
 * follow-up work themselves. Failures are mostly logged and turned into false or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.IO;

using CallaVan;
using LorraNo.Catalog;
using LorraNo.GData;
using LorraNo.Common;
using LorraNo.Helpers;

using Exception = System.Exception;


namespace LorraNo.Shared
{
    /// <summary>
    /// Marked COM-visible so that its public methods can be called from outside .NET. Input with
    /// several values arrives as one string split on '\n', and multi-record results leave as
    /// concatenated source strings.
    /// </summary>
    [ComVisible(true)]
    public class BrowserDataSource
    {
        /// <summary>
        /// Outlook session used for item lookup by EntryID, item creation, inspectors and the
        /// active explorer selection.
        /// </summary>
        private NameSpace m_session;
        /// <summary>
        /// Hosting browser control, used only to run the Paste command and to set the cookie in
        /// refreshCookie.
        /// </summary>
        private BrowserControl m_browser;
        /// <summary>
        /// Item the UI was opened for; getCurrentEvent, addAttendee and removeAttendee cast it to
        /// AppointmentItem, so any other item type makes those calls throw an InvalidCastException.
        /// </summary>
        private Object m_currentItem;
        /// <summary>
        /// Shared singleton whose flags (mapGmail, syncAcls, syncCalendar, stop) link this class to
        /// code running elsewhere.
        /// </summary>
        protected StateControl m_ctl = StateControl.instance;

        public BrowserDataSource(NameSpace session, BrowserControl  browser, Object currentItem)
        {
            m_session = session;
            m_browser = browser;
            m_currentItem = currentItem;
        }

        [ComVisible(true)]
        public Boolean logMessage(String msg)
        {
            // Always returns true, so the caller cannot tell whether anything was written.
            Log.debug("WEB UI:" + msg);
            return true;
        }


        [ComVisible(true)]
        public String getContacts()
        {
            UniqueContactsFetcher sc = new UniqueContactsFetcher();
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                // Unfiltered query over the whole contact table; the fetcher turns the rows into
                // the returned string.
                catalog.fetch(sc, "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact");      
            }

            return sc.getResult();
        }


        [ComVisible(true)]
        public String getCurrentUser()
        {
            Contact c = AccountManager.instance.getCurrentUser();
            // The real address is replaced with the placeholder "current@current" before
            // serializing; getDayEventBitMap recognises that placeholder and swaps the real
            // address back in.
            c.email = "current@current";   //cannot return the real email for IE security?
            return c.toSourceString();
        }

        /// <summary>
        /// Not COM-visible; it gives the real address that getCurrentUser hides, for use inside
        /// this class.
        /// </summary>
        public String getCurrentUserEmail()
        {
            Contact c = AccountManager.instance.getCurrentUser();
            return c.email;
        }


        [ComVisible(true)]
        public String getDayEventBitMap(String email, String gmail, String dateStr)
        {
            // Example: email "current@current" with gmail "none" or "" becomes the user's real
            // email plus the stored "gmail" property.
            if (email.Equals("current@current")) {
                email = getCurrentUserEmail();
                if (gmail.Equals("none") || gmail.Length == 0) {
                    gmail = LorraNo.Catalog.Property.getStringProperty("gmail");
                }
            }

            // Applies only when gmail is still "none", which happens when email was a real
            // address; the email itself is then used for the Google lookup.
            if (gmail.Equals("none")) {
                gmail = email;
            }

            DateTime date = Helpers.TimeConverter.parseMsgDateTime(dateStr);
            OLBusyMapFetcher fetcher = new OLBusyMapFetcher(m_session, email, date);

            //will this cause block? since used in a loop, no much overhead expeted
            GCalBusyFreeCache ibc = GCalBusyFreeCache.instance;
            // The Outlook day map and the Google busy map for the same date are combined with
            // bitwise OR, so a bit set in either source is set in the result, and the number is
            // returned as decimal text.
            return "" + (fetcher.getDayBusyMap() | ibc.getBusyMap(gmail, date.Date)); 
        }


        [ComVisible(true)]
        public String getContactsByHint(String hint)
        {
            // Only the first space-separated word is used: a hint of "Jo Smith" searches for "Jo".
            String[] hints = hint.Split(' '); //space is not allowed in email
            // Single quotes are doubled so that the key stays inside the SQL string literal.
            String key = hints[0].Replace("'", "''");

            UniqueContactsFetcher fetcher = new UniqueContactsFetcher();
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                // The three prefix queries on first name, email and last name all feed the same
                // fetcher, so its result holds the matches in that order.
                catalog.fetch(fetcher, String.Format("select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE fname like '{0}%' ORDER BY fname", key)); 
                catalog.fetch(fetcher, String.Format("select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE email like '{0}%' ORDER by email", key));
                catalog.fetch(fetcher, String.Format("select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE lname like '{0}%' ORDER BY lname", key));            
            }

            return fetcher.getResult();
        }
        
        [ComVisible(true)]
        public String getCurrentEvent()
        {
            // Casting throws when the current item is not an appointment.
            AppointmentItem item = (AppointmentItem)m_currentItem;
            return OLUtils.appointmentItemToString(item);
        }

        [ComVisible(true)]
        public void addAttendee(String email, bool required)
        {
            AppointmentItem item = (AppointmentItem)m_currentItem;
            int index = OLUtils.findAttendeeIndex(item, email);
            // An attendee that is already present is left alone, so its existing required or
            // optional type is kept.
            if (index != -1)
            {
                return;
            }

            Recipient recp = item.Recipients.Add(email);
            if (required) {
                // The type is set after Add, so a new recipient is added first and then marked
                // required or optional.
                recp.Type = (int)OlMeetingRecipientType.olRequired;
            } else {
                recp.Type = (int)OlMeetingRecipientType.olOptional;
            }
        }

        [ComVisible(true)]
        public void removeAttendee(String email)
        {
            AppointmentItem item = (AppointmentItem)m_currentItem;
            int index = OLUtils.findAttendeeIndex(item, email);
            // findAttendeeIndex returns -1 when the address is absent; any other value is passed
            // to Recipients.Remove as it is.
            if (index != -1)
            {
                item.Recipients.Remove(index);
            }
        }


        [ComVisible(true)]
        public bool createSchedule(String desc)
        {
            try
            {
                // Expected layout: token 0 is "true" or "false" for conference info, token 1 the
                // subject, token 3 the length in minutes, and tokens 4 onward the attendee
                // addresses.
                String[] tokens = desc.Split('\n');
                if (tokens.Length < 5)
                {
                    return false;
                }
                
                // Boolean.Parse throws on anything except "true" or "false" (any case); the catch
                // below then makes the method return false.
                bool enableConference = Boolean.Parse(tokens[0]);

                // Trace: 10:17:42.5 is trimmed to 10:17:00 and moved to 10:30. A time of 10:45
                // becomes 11:00. Exactly 10:30 also becomes 11:00, because 30 minutes counts as
                // the second half of the hour.
                DateTime dateTime = DateTime.Now; //Round time up to the next half hour
                dateTime = dateTime.AddSeconds(-dateTime.Second);
                dateTime = dateTime.AddMilliseconds(-dateTime.Millisecond);
                if (dateTime.Minute >= 30)
                {
                    dateTime = dateTime.AddMinutes(60 - dateTime.Minute);
                }
                else
                {
                    dateTime = dateTime.AddMinutes(30 -dateTime.Minute);
                }

                // int.Parse throws on non-numeric text, which also ends in the catch and a false
                // result.
                int len = int.Parse(tokens[3]);

                AppointmentItem appointment = m_session.Application.CreateItem(OlItemType.olAppointmentItem)
                    as AppointmentItem;

                appointment.Subject = tokens[1];
                appointment.Start = dateTime;
                // End is Start plus the parsed length, so a length of 45 with a 10:30 start gives
                // 11:15.
                appointment.End = dateTime.AddMinutes(len);
                appointment.ReminderSet = true;
                appointment.ReminderMinutesBeforeStart = 15;
                appointment.ReminderPlaySound = true;
                appointment.Importance = OlImportance.olImportanceHigh;

                appointment.MeetingStatus = OlMeetingStatus.olMeeting;
                appointment.BusyStatus = OlBusyStatus.olBusy;

                for (int i = 4; i < tokens.Length; ++i)
                {
                    // Blank lines, including the empty string left by a trailing '\n', add no
                    // recipient.
                    if (tokens[i].Length == 0)
                    {
                        continue;
                    }

                    Recipient recipient = appointment.Recipients.Add(tokens[i]);
                    recipient.Type = (int)OlMeetingRecipientType.olRequired;
                }

                // Addresses are resolved before the inspector opens, so the user sees them checked
                // against the address book.
                appointment.Recipients.ResolveAll();


                if (enableConference)
                {
                    // Conference details are appended to any body already there instead of
                    // replacing it.
                    appointment.Body = appointment.Body + MailGenerator.formatConferenceInfo();
                }
                Inspector inspector = m_session.Application.Inspectors.Add(appointment);
                // The meeting is only shown in an inspector and not sent; the user decides whether
                // to send it.
                inspector.Display(Missing.Value);

                return true;
            }
            catch (Exception e) 
            {
                Log.error("createSchedule:" + e.Message);
            }
            return false;
        }


        [ComVisible(true)]
        public bool createShareInvitation(String desc)
        {
            try
            {
                // Token 0 is the primary invitee. Later tokens are CC candidates.
                String[] tokens = desc.Split('\n');
                if (tokens.Length < 1)
                {
                    return false; //no receiver
                }

                MailItem newMail = m_session.Application.CreateItem(OlItemType.olMailItem) as MailItem;
                newMail.Subject = "Request to share calendar availability via LorraNo";
                newMail.Importance = OlImportance.olImportanceHigh;

                String shareWithName = null;

                using (DBCatalog catalog = CatalogFactory.catalog())
                {
                    for (int i = 0; i < tokens.Length; ++i)
                    {
                        if (tokens[i].Length == 0)
                        {
                            continue;
                        }

                        Contact c = Contact.fromEmailNoLock(catalog, tokens[i]);
                        // The first address is always added as To, even without a contact record.
                        // A later address is added as CC only when it has a contact whose
                        // sharedFrom is noShare, so unknown addresses and contacts already sharing
                        // are dropped.
                        if ((i == 0) || ((c != null) && (c.sharedFrom == Contact.ShareState.noShare)))
                        {
                            Recipient recipient = newMail.Recipients.Add(tokens[i]);
                            if (i == 0) {
                                // The greeting uses the contact's first name when the contact is
                                // known and the raw address otherwise. If token 0 is empty it is
                                // skipped and shareWithName stays null.
                                shareWithName = (c != null) ? c.fname: tokens[0];                                
                                recipient.Type = (int)OlMailRecipientType.olTo;
                            }
                            else {
                                recipient.Type = (int)OlMailRecipientType.olCC;
                            }
                        }
                    }
                }

                LorraNo.Catalog.Contact currentUser = AccountManager.instance.getCurrentUser();
                newMail.Body = MailGenerator.formatInviteMailBody(currentUser.fname, shareWithName);            

                newMail.Recipients.ResolveAll();
                Inspector inspector = m_session.Application.Inspectors.Add(newMail);
                // As with createSchedule, the invitation is shown for the user to send and not
                // sent automatically.
                inspector.Display(Missing.Value);
            
                return true;
            }
            catch (Exception e) 
            {
                Log.error("createShareInvitation:" + e.Message);
            }
            return false;
        }


        //desc : type to\nemail...
        [ComVisible(true)]
        public bool shareCalendarWith(String desc)
        {
            //send a notification, if the primary recipient doesn't reply for a month, just resend the notification mail

            MailItem newMail = m_session.Application.CreateItem(OlItemType.olMailItem) as MailItem;
            // Recipient selection follows the same rules as createShareInvitation, but here every
            // listed address is also marked in the catalog.
            Contact currentUser = LorraNo.Common.AccountManager.instance.getCurrentUser();
            String myName = currentUser.getName();
            newMail.Subject = String.Format("Good news - {0} is sharing availability with you via LorraNo", myName);
            bool success = true;
            bool notificationMailEnabled = false;
            String shareWithName = "";
            String[] emails = desc.Split('\n');

            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                Contact contact = null, primary = null;
                // Read with the already-open catalog, which matches the NoLock variant used inside
                // this using block.
                notificationMailEnabled = LorraNo.Catalog.Property.getBoolPropertyNoLock(catalog, "notify_share");
                for (int i = 0; i < emails.Length; ++i)
                {
                    if (emails[i].Length == 0)
                    {
                        continue;
                    }

                    // The update touches only rows whose share_to is zero or below, so a higher
                    // share_to value is not overwritten, and an address with no contact row
                    // changes nothing.
                    String sql = String.Format("UPDATE contact SET  share_to=2 WHERE contact.email='{0}' AND share_to<=0",
                         emails[i].Replace("'", "''"));
                    catalog.execSimple(sql);

                    contact = Contact.fromEmailNoLock(catalog, emails[i]);
                    if ((i == 0) || ((contact != null) && (contact.sharedFrom == Contact.ShareState.noShare)))
                    {
                        Recipient recipient = newMail.Recipients.Add(emails[i]);
                        if (i == 0) {
                            primary = contact;
                            // Only the first line (the To recipient) becomes primary, which drives
                            // the notification check below.
                            shareWithName = (contact != null) ? contact.fname : emails[0];
                            recipient.Type = (int)OlMailRecipientType.olTo;
                        }
                        else {
                            recipient.Type = (int)OlMailRecipientType.olCC;
                        }
                    }
                }

                contact = primary; // the primary (To) recipient
                long now = TimeConverter.dateTimeToSecond(DateTime.Now);
                // The mail is sent only when sharing notices are enabled, the primary recipient is
                // a known contact, and more than 2592000 seconds (30 days) have passed since that
                // contact's lastNote. Otherwise the created mail is neither sent nor displayed.
                if ((notificationMailEnabled == true) && (contact != null) && (now - contact.lastNote > 2592000))
                {
                    currentUser = LorraNo.Common.AccountManager.instance.getCurrentUser();                    
                    newMail.Body = MailGenerator.formatShareMailBody(currentUser.fname, shareWithName); 
                    newMail.Send();

                    // Storing now in lastNote stops another notice to this contact for the next 30
                    // days.
                    contact.lastNote = now;
                    contact.sharedTo = Contact.ShareState.markedToShare;
                    catalog.update(contact);
                } 
            }

            // Sets a flag on the shared StateControl; code elsewhere reads and acts on it.
            m_ctl.mapGmail = true;
            return success;
        }


        [ComVisible(true)]
        public bool unshareCalendarWith(String desc)
        {
            bool success = true;
            String[] emails = desc.Split('\n');
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                for (int i = 0; i < emails.Length; ++i)
                {
                    if (emails[i].Length == 0)
                    {
                        continue;
                    }

                    // Every non-blank address with a nonzero share_to is set to -1, and rows whose
                    // share_to is 0 are left alone.
                    String sql = String.Format("UPDATE contact SET share_to=-1 WHERE contact.email='{0}' AND share_to!=0",
                        emails[i].Replace("'", "''"));
                    catalog.execSimple(sql);
                }
            }

            // Sharing permissions are not changed here; the flag asks the code that handles
            // syncAcls to do it.
            m_ctl.syncAcls = true; //remove shared ACL
            return success;
        }

        private Object findNonDefaultMailItem()
        {
            OLFolderEnumerator myFolders = new OLFolderEnumerator(m_session);
            List<Folder> mailFolders = myFolders.getMailFolders();

            // The loop checks m_ctl.stop on each pass, so a stop request ends the search early
            // with a null result.
            for (int i = 0; i < mailFolders.Count && (m_ctl.stop == false); i++)
            {
                Folder mailFolder = mailFolders[i];
                String name = mailFolder.Name.ToLower();
                // Names are lowercased before matching, so "Deleted Items", "Outbox" and "Junk
                // E-mail" are all skipped regardless of case.
                if ((name.Contains("deleted"))
                    || (name.Equals("outbox"))
                    || (name.StartsWith("junk")))
                {
                    continue;
                }

                if (mailFolder.Items.Count > 0)
                {
                    // The last item of the first non-empty remaining folder is returned, which may
                    // be any Outlook item type; the caller checks the type.
                    return mailFolder.Items.GetLast();
                }
            }
            return null;
        }

        private Object getDefaultMailItem()
        {
            Folder folder = m_session.GetDefaultFolder(OlDefaultFolders.olFolderInbox) as Folder;
            // The Inbox is preferred; other folders are searched only when it is empty.
            if (folder.Items.Count > 0)
            {
                return folder.Items.GetLast();
            }
            return findNonDefaultMailItem();
        }

        private MailInfo mailInfoFromSelectedMailItem()
        {
            Object selectedItem = null;
            Selection selection = null;
            try {
                // ActiveExplorer may be unavailable, for example with no explorer window open; the
                // exception is ignored and selection stays null, which leads to the default mail
                // item below.
                selection = m_session.Application.ActiveExplorer().Selection;
            }catch (Exception) {}

            try{
                if (selection != null && selection.Count != 0)
                {
                    // Outlook collections are 1-based, so index 1 is the first selected item.
                    selectedItem = selection[1];
                }
                else
                {
                    selectedItem = getDefaultMailItem();
                }

                // Only mail and meeting items produce a MailInfo; any other type, or a null from
                // the folder search, ends in null.
                if (selectedItem is MailItem)
                {
                    return MailManager.mailItemToMailInfo((MailItem)selectedItem);

                }
                else if (selectedItem is MeetingItem)
                {
                    return MailManager.meetingItemToMailInfo((MeetingItem)selectedItem);
                }
            }
            catch (Exception e)
            {
                Log.error("mailInfoFromSelectedMailItem:" + e.Message);
            }
            
            return null;
        }

        [ComVisible(true)]
        public String getSelectedMailInfo()
        {
            MailInfo info = mailInfoFromSelectedMailItem();
            // A null result or one with no sender is replaced by a placeholder whose fields read
            // "None", so the caller always receives a parsable string.
            if (info == null || info.sender == null)
            {
                info = new MailInfo("None", "None", 0);
                LorraNo.Catalog.Contact selfContact = new LorraNo.Catalog.Contact("none@none.com", "None", "None");
                info.sender = selfContact;
            }
            return info.toSourceString();
        }

        [ComVisible(true)]
        public bool setProperties(String desc)
        {
            String[] lines = desc.Split('\n');

            bool isGood = true;
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                for (int i = 0; i < lines.Length; ++i)
                {
                    if (lines[i].Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        // Each non-blank line is parsed into a Property on its own. A bad line is
                        // logged and makes the result false, but the remaining lines are still
                        // saved.
                        Property p = new Property(lines[i]);
                        catalog.add(p);

                        // A saved value that looks like an email address resets the account
                        // registration, so changing an address setting forces registration again.
                        if (Helpers.Utils.isValidEmail(p.strValue))
                        {
                            LorraNo.Common.AccountManager.instance.resetRegistration();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.error("setProperties:" + e.Message);
                        isGood = false;
                    }
                }
            }

            // Set even when some lines failed, so a recalculation follows every call.
            m_ctl.syncCalendar = true; //re-calc busyrate.  re-publish schedule
            return isGood;
        }


        //comma separated key list: 'gmail','gmail_pass'
        [ComVisible(true)]
        public String getProperties(String commaSeparatedKeys)
        {
            StringBuilder sb = new StringBuilder();
            PropertyFetcher fetcher = new PropertyFetcher();
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                // The caller's key list is rebuilt by quoteKeyList before it is placed into the IN
                // clause.
                catalog.fetch(fetcher, String.Format("select key,value from properties where key in ({0})", quoteKeyList(commaSeparatedKeys)));
            }

            for (int i = 0; i < fetcher.count(); ++i)
            {
                Property p = fetcher.getCalObject(i) as Property;
                // Records are appended with no separator of their own, so any delimiting comes
                // from toSourceString.
                sb.Append(p.toSourceString());
            }
            return sb.ToString();
        }


        /// <summary>
        /// Normalises a comma list of keys into SQL string literals. Example: " 'gmail', gmail_pass
        /// ,," becomes 'gmail','gmail_pass'. Blank tokens are dropped, and null is treated as an
        /// empty list, giving an empty string.
        /// </summary>
        private static String quoteKeyList(String commaSeparatedKeys)
        {
            List<String> quoted = new List<String>();
            foreach (String token in (commaSeparatedKeys ?? "").Split(','))
            {
                String key = token.Trim();
                // Outer quotes are removed once so that both 'gmail' and gmail give the same
                // literal; quotes left inside the key are doubled on the next lines.
                if (key.Length >= 2 && key.StartsWith("'") && key.EndsWith("'"))
                {
                    key = key.Substring(1, key.Length - 2);
                }
                if (key.Length == 0)
                {
                    continue;
                }
                quoted.Add("'" + key.Replace("'", "''") + "'");
            }
            return String.Join(",", quoted.ToArray());
        }

        [ComVisible(true)]
        public String getSettings()
        {
            // The fixed set of keys the settings page reads, passed through the same quoting path
            // as any caller's list.
            return getProperties("'gmail','gmail_pass','use_lorrano_conf','dialin_number','conf_passcode','auto_remove_mail_days','sync_gcal','sync_gcontact','sync_gtask','auto_share','notify_share','version'");
        }

        private String addMailToCalendar(MailReminder mr)
        {
            try
            {
                // The mail must still exist; an empty result means no appointment was made and
                // nothing was changed.
                MailItem mailItem = m_session.GetItemFromID(mr.mailId) as MailItem;
                if (mailItem == null)
                {
                    return ""; 
                }

                AppointmentItem item = null;
                if ((mr.apptId != null) && (mr.apptId.Length > 0) )
                {
                    // An earlier appointment is reused when its id still resolves, so changing a
                    // reminder moves the same calendar entry instead of adding another.
                    item = m_session.GetItemFromID(mr.apptId) as AppointmentItem;
                }

                if (item == null)
                {
                    // Reached when there is no stored id, or the stored appointment no longer
                    // resolves.
                    item = m_session.Application.CreateItem(OlItemType.olAppointmentItem) as AppointmentItem;
                }

                item.Subject = mailItem.Subject;
                item.Body = mailItem.Body;

                // mr.time is in milliseconds and dateTimeFromSecond takes seconds: 1700000000000
                // ms becomes 1700000000 s before conversion to local time.
                DateTime date = Helpers.TimeConverter.dateTimeFromSecond(mr.time/1000).ToLocalTime();

                item.Start = date;
                // 1440 minutes is 24 hours, matching the all-day flag on the next line.
                item.Duration = 1440; //one day
                item.AllDayEvent = true;

                item.ReminderSet = true;
                // A zero lead time makes the reminder fire at the start of the all-day event.
                item.ReminderMinutesBeforeStart = 0;
                item.ReminderPlaySound = true;
                item.Importance = OlImportance.olImportanceHigh;
                item.BusyStatus = OlBusyStatus.olBusy;
                item.Save();

                // The returned EntryID is what setMailReminder stores as apptId for later moves or
                // removal.
                return item.EntryID;
            }
            catch (Exception e)
            {
                // Any Outlook failure, including an id that does not resolve, ends here and yields
                // "".
                Log.error("addMailToCalendar:" + e.Message);
            }
            return "";
        }

        private void removeCalendarEntry(String entryId)
        {
            try
            {
                // Errors, such as an entry already deleted by the user, are ignored, so removal is
                // best effort.
                AppointmentItem item = m_session.GetItemFromID(entryId) as AppointmentItem;
                if (item != null)
                {
                    item.Delete();
                }
            }
            catch (Exception ) {}
        }


        private MailReminder findReminder(DBCatalog catalog, String entryId)
        {
            MailReminderFetcher remFetcher = new MailReminderFetcher();
            // Reminders are matched on their mail entry id; single quotes are doubled to keep the
            // id inside the literal.
            catalog.fetch(remFetcher, String.Format("SELECT id, entry_id ,appt_id,time FROM mail_reminder WHERE entry_id='{0}'"
                    , entryId == null ? entryId : entryId.Replace("'", "''")));

            if (remFetcher.count() > 0)
            {
                //to be updated, we need id field
                return (MailReminder)remFetcher.getCalObject(0);
            }
            return null;
        }

        //used by "Follow Up" this mail
        [ComVisible(true)]
        public Boolean setMailReminder(String desc)
        {
            // A desc that fromString cannot parse gives null and a false result before the catalog
            // is opened.
            MailReminder mr = MailReminder.fromString(desc);
            if (mr == null)
            {
                return false;                
            }

            long insertId = 0;
            MailReminder oldReminder = null;

            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                oldReminder = findReminder(catalog, mr.mailId);

                //remove request?
                if (mr.time == 0)
                {
                    try {
                        if (oldReminder != null)
                        {
                            removeCalendarEntry(oldReminder.apptId);                
                        }
                        catalog.remove(mr);
                    } catch (Exception e)
                    {
                        Log.error("setMailReminder:" + e.Message);
                    }
                    // Returns true even when removal failed and was only logged.
                    return true;
                }

                //insert of update?
                if (oldReminder != null)
                {
                    // In the update path the old record keeps its id and apptId, so
                    // addMailToCalendar moves its existing appointment when that still resolves.
                    oldReminder.time = mr.time;
                    // A deleted appointment is made again; its new id is stored.
                    String apptId = addMailToCalendar(oldReminder);
                    // An empty id means the calendar step failed, so the previous apptId is kept
                    // rather than blanked.
                    if (apptId.Length > 0) oldReminder.apptId = apptId;
                    catalog.update(oldReminder);
                    insertId = oldReminder.id;
                }
                else
                {
                    String apptId = addMailToCalendar(mr);
                    // A failed calendar step stores an empty apptId, but the reminder row is still
                    // inserted.
                    mr.apptId = apptId;
                    insertId = catalog.add(mr);
                }                
            }
            // Success depends only on the database id, which is above 0 when an insert or the
            // existing row produced one.
            return insertId > 0;
        }


        private String subjectFromID(String entryId)
        {
            // Each lookup goes through GetItemFromID again, trying mail, then meeting, then
            // appointment, and the first matching type supplies the subject.
            MailItem mailItem = m_session.GetItemFromID(entryId) as MailItem;
            if (mailItem != null) 
            {
                return mailItem.Subject;
            }

            MeetingItem meetingItem = m_session.GetItemFromID(entryId) as MeetingItem;
            if (meetingItem != null)
            {
                return meetingItem.Subject;
            }

            AppointmentItem apptItem = m_session.GetItemFromID(entryId) as AppointmentItem;
            if (apptItem != null)
            {
                return apptItem.Subject;
            }

            // Thrown when the id resolves to none of the three types; getMailReminders catches it
            // and leaves out that reminder.
            throw new Exception("Cannot find the ID");
        }

        [ComVisible(true)]
        public String getMailReminders(String startDate)
        {
            // startDate is a millisecond timestamp as decimal text; long.Parse throws on anything
            // else.
            long time = long.Parse(startDate);

            StringBuilder sb = new StringBuilder();

            MailReminderFetcher fetcher = new MailReminderFetcher();
            // The window is one day in milliseconds: a start of 0 selects times from 0 up to, but
            // not including, 86400000.
            long endDate = time + 86400 * 1000;
            using (DBCatalog catalog = CatalogFactory.catalog())
            {
                catalog.fetch(fetcher, String.Format("select id,entry_id,appt_id,time from mail_reminder where time>={0} AND time<{1}"
                    , time, endDate));
            }

            for (int i = 0; i < fetcher.count(); ++i)
            {
                MailReminder mr = fetcher.getCalObject(i) as MailReminder;
                try
                {
                    // The subject is looked up before anything is appended, so a reminder whose
                    // item cannot be found adds no partial line.
                    String subject = subjectFromID(mr.mailId);

                    // Each output line is the reminder's source string, a comma and the subject,
                    // so a subject that contains commas is not split off from it.
                    sb.Append(mr.toSourceString());
                    sb.Append(",");
                    sb.Append(subject);
                    sb.Append("\n");
                }
                catch (Exception e)
                {
                    Log.error("\ngetMailReminders:" + e.Message);
                }
            }

            return sb.ToString();
        }

        private bool tryOpenArchiveMsg(String dateStr, String itemId, String itemMd5)
        {
            DateTime date = TimeConverter.parseMsgDateTime(dateStr);

            String fileName = OLUtils.archiveMsgPathFromDateAndId(date, itemId, itemMd5);
            FileInfo fi = new FileInfo(fileName);
            // An empty path or a missing file returns false so the caller can report the failure.
            if (fileName.Length == 0 || !fi.Exists)
            {
                return false;
            }

            MailItem item = (MailItem)m_session.OpenSharedItem(fileName);
            if (item != null)
            {
                // Display(false) opens the message without a modal window. The method returns true
                // once the file exists, even if nothing was shown.
                item.Display(false);
            }
            return true;
        }

        [ComVisible(true)]
        public bool showItemByEntryId(String entryId, String dtStr, String itemMd5)
        {
            try
            {
                // Each item type is tried in its own try block, so a failed lookup for one type
                // does not stop the next attempt.
                MailItem mailItem = m_session.GetItemFromID(entryId) as MailItem;
                if (mailItem != null)
                {
                    mailItem.Display(Missing.Value);
                    return true;
                }
            }
            catch (Exception e) 
            {
                Log.error("showItemByEntryId 1:" + e.Message);
            }

            try
            {
                MeetingItem meetingItem = m_session.GetItemFromID(entryId) as MeetingItem;
                if (meetingItem != null)
                {
                    meetingItem.Display(Missing.Value);
                    return true;
                }
            }
            catch (Exception e) 
            {
                Log.error("showItemByEntryId 2:" + e.Message);
            }

            try
            {
                AppointmentItem apptItem = m_session.GetItemFromID(entryId) as AppointmentItem;
                if (apptItem != null)
                {
                    apptItem.Display(Missing.Value);
                    return true;
                }
            }
            catch (Exception e) 
            {
                Log.error("showItemByEntryId 3:" + e.Message);
            }


            // When none of the three item types resolve, a saved archive copy is tried, but only
            // when a date string was given.
            if (dtStr.Length > 0 && tryOpenArchiveMsg(dtStr, entryId, itemMd5))
            {
                return true;
            }

            Log.error("showItemByEntryId id=:" + entryId);
            return false;
        }

        [ComVisible(true)]
        public bool validateGmail(String gmail, String pass)
        {
            GCalClient cal = new GCalClient(gmail, pass);
            try
            {
                // A successful logon clears the Gmail failure notice and resets the shared client
                // factory so that later calls use the new credentials.
                if (cal.tryLogOn())
                {
                    LorraNo.Common.NotificationCenter.instance.unsetNotification(NotificationId.GMAIL_FAILURE);
                    GDataClientFactory.instance.reset();
                    return true;
                }
            }
            catch (Google.GData.Client.CaptchaRequiredException e)
            {
                Log.info(e.Message);
                // A captcha challenge opens Google's unlock page for the user and the method
                // returns false; any other exception reaches the caller.
                ProcessUtility.openUrlInBrowser("https://www.google.com/accounts/DisplayUnlockCaptcha");
            }

            return false;
        }

        [ComVisible(true)]
        public String getAttachmentDir(String dateStr, String itemId)
        {
            DateTime date = TimeConverter.parseMsgDateTime(dateStr);
            String dirName = OLUtils.attachmentDirFromDateAndId(date, itemId);
            DirectoryInfo attDir = new DirectoryInfo(dirName);
            if (attDir.Exists)
            {
                return dirName;
            }

            // An empty string means there is no attachment directory; callers check the length
            // instead of null.
            return "";
        }

        [ComVisible(true)]
        public String getArchivePath(String dateStr, String itemId, String itemMd5)
        {
            DateTime date = TimeConverter.parseMsgDateTime(dateStr);
            String archivePath = OLUtils.archivePathFromDateAndId(date, itemId, itemMd5);
            FileInfo archiveFile = new FileInfo(archivePath);
            if (archiveFile.Exists)
            {
                return archivePath;
            }

            // An empty string means no archive file for this date, id and hash.
            return "";
        }

        //try to open archive msg first
        [ComVisible(true)]
        public bool openMailArchive(String dateStr, String itemId, String itemMd5)
        {
            // The archive stored under the item id is tried first.
            String fullPath = getArchivePath(dateStr, itemId, itemMd5);
            if (fullPath.Length > 0)
            {
                return openUrlInBrowser(fullPath);
            }

            //try the text attach
            if (itemMd5.Length == 0)
            {
                return false;
            }

            // Fallback: the hash is used as both id and hash to find the text archive, which is
            // only possible when a hash was given.
            fullPath = getArchivePath(dateStr, itemMd5, itemMd5);
            if (fullPath.Length > 0)
            {
                return openUrlInBrowser(fullPath);
            }
            return false;
        }


        [ComVisible(true)]
        public bool openAttachment(String dateStr, String itemId, String attachment)
        {
            String fullPath =  getAttachmentDir(dateStr, itemId);
            if (fullPath.Length == 0)
            {
                return false;
            }

            // The attachment name is joined to the directory with a backslash, giving a Windows
            // path.
            String filePath = fullPath + "\\" + attachment;
            return openNativeFile(filePath);
        }

        [ComVisible(true)]
        public bool openUrlInBrowser(String url)
        {
            return ProcessUtility.openUrlInBrowser(url);
        }

        [ComVisible(true)]
        public bool openNativeFile(String filePath)
        {
            return ProcessUtility.openNativeFile(filePath);
        }


        [ComVisible(true)]
        public bool showConferenceReferalLink()
        {
            String url = AccountManager.instance.getConferenceReferralUrl();
            return ProcessUtility.openUrlInBrowser(url);
        }

        

        [ComVisible(true)]
        public String getNotification()
        {
            return LorraNo.Common.NotificationCenter.instance.notificationSource();
        }

        [ComVisible(true)]
        public bool openPromotion(String id, String url)
        {
            // The id is not used here; the result is only that of opening the URL.
            if (openUrlInBrowser(url) == true) 
            {
                return true;
            }
            return false;
        }

        [ComVisible(true)]
        public String getHttpToken()
        {           
            return Settings.httpToken();
        }


        [ComVisible(true)]
        public void executeBrowserCmd(String cmd, String data)
        {
            try {
                // Only "Paste" runs as a document command. Any other command copies data to the
                // clipboard when it is not empty, and copy=true keeps the data after this process
                // exits.
                if (cmd.Equals("Paste")) {
                    m_browser.Browser.Document.ExecCommand(cmd,false,null);
                } else if (data.Length > 0) {
                    Clipboard.SetDataObject(data, true);
                }
            } catch (Exception ) {
            }
        }

        [ComVisible (true)]
        public bool isInitialIndexComplete() 
        {
            return LorraNo.Common.StateControl.instance.initialArchiveCompleted;
        }

        //Restart the server when something is wrong
        [ComVisible(true)]
        public void restartServer()
        {
	        // Without an install path nothing is restarted.
	        String installPath = CallaVan.RegistryIniter.getInstallPath();
            Log.info("restartIndexer :" + installPath);
            if (installPath == null)
            {
                return;            		
            }

            CallaVan.RegistryIniter regIniter = new CallaVan.RegistryIniter(installPath);
            try {
                // Server information is removed and the method waits one second before starting
                // the indexer again.
                Settings.removeServerInfo();

                System.Threading.Thread.Sleep(1000);
                bool success = regIniter.startIndexer();

                // The cookie is refreshed after the restart whether or not startIndexer reports
                // success.
                refreshCookie();
                Log.info("restartIndexer done:" + success);
            } catch ( Exception e ) {
                Log.info("restartIndexer failed:" + e.Message);
            }
        }

        //use this cookie to mark the initial and connecting status to the indexer
        [ComVisible(true)]
        public void refreshCookie()
        {
            String url = Settings.mainUrl();
            String cookie = Settings.httpToken();
            Log.info("refreshCookie :" + url);
            // Puts the current HTTP token on the main URL in the hosted browser, where the page
            // can read it.
            m_browser.setCookie(url, cookie);
        }
    }
}
