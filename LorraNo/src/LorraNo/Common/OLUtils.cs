/*
 * Helpers around Outlook interop objects. They resolve SMTP addresses for senders, recipients and
 * organizers, hash strings, check appointment expiry, turn an appointment into a text block of
 * contacts, and build archive paths under the user data folder. When the plain Address is not a
 * valid email, Exchange addresses are resolved through ExchangeUser or the SMTP address property.
 * Most methods catch exceptions and return null, an empty string or false rather than throw.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Outlook;
using System.Security.Cryptography;

namespace LorraNo.Common
{
    public class OLUtils
    {

        /// <summary>
        /// For an Exchange ("EX") sender, the sender entry ID is resolved to an address entry, and
        /// an address is returned only if it passes isValidEmail, otherwise null. Any other sender
        /// type returns SenderEmailAddress as is. Any exception gives null.
        /// </summary>
        public static String GetSenderSMTPAddress(MeetingItem mail)
        {
            try
            {
                string PR_SENDER_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/0x0C190102";
                if (mail.SenderEmailType == "EX")
                {
                    string senderEntryId = mail.PropertyAccessor.BinaryToString(mail.PropertyAccessor.GetProperty(PR_SENDER_ENTRYID));
                    AddressEntry senderentry = mail.Application.Session.GetAddressEntryFromID(senderEntryId);
                    if (senderentry != null)
                    {
                        String email = getEmailFromAddressEntry(senderentry);
                        if (email != null && Helpers.Utils.isValidEmail(email))
                        {
                            return email;
                        }
                    }
                    return null;
                }
                else
                {
                    return mail.SenderEmailAddress;
                }

            }
            catch (System.Exception )
            {
                return null;
            }
        }

        /// <summary>
        /// Same steps as the MeetingItem overload, for mail items.
        /// </summary>
        public static String GetSenderSMTPAddress(MailItem mail)
        {
            try
            {
                string PR_SENDER_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/0x0C190102";
                if (mail.SenderEmailType == "EX")
                {
                    string senderEntryId = mail.PropertyAccessor.BinaryToString(mail.PropertyAccessor.GetProperty(PR_SENDER_ENTRYID));
                    AddressEntry senderentry = mail.Application.Session.GetAddressEntryFromID(senderEntryId);
                    if (senderentry != null )
                    {
                        String email = getEmailFromAddressEntry(senderentry);
                        if (email != null && Helpers.Utils.isValidEmail(email))
                        {
                            return email;
                        }
                    }
                    return null;
                }
                else
                {
                    return mail.SenderEmailAddress;
                }

            }
            catch (System.Exception )
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the address entry for any sender type, or null when the property read or the
        /// lookup fails.
        /// </summary>
        public static AddressEntry GetSenderAddressEntry(MailItem mail)
        {
            try
            {
                string PR_SENDER_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/0x0C190102";
                Microsoft.Office.Interop.Outlook.PropertyAccessor pa = mail.PropertyAccessor;
                string senderEntryId = pa.BinaryToString(pa.GetProperty(PR_SENDER_ENTRYID));
                return mail.Application.Session.GetAddressEntryFromID(senderEntryId);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries three sources in order. First Address, when it is a valid email; then
        /// PrimarySmtpAddress for Exchange user and remote user entries, logging and falling
        /// through on error; and finally the SMTP address property.
        /// </summary>
        public static String getEmailFromAddressEntry(AddressEntry address)
        {
            if (address.Address != null && Helpers.Utils.isValidEmail(address.Address))
            {
                return address.Address;
            }
            string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
            if ((address.AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry )||
                (address.AddressEntryUserType == OlAddressEntryUserType.olExchangeRemoteUserAddressEntry))
            {
                ExchangeUser user = address.GetExchangeUser();
                if (user != null)
                {
                    try
                    {
                        return user.PrimarySmtpAddress;
                    }
                    catch (System.Exception msg)
                    {
                        Helpers.Log.warn("getEmailFromAddressEntry:" + msg.Message);
                    }
                }
            }
            // The as cast yields null when the property is not a string.
            return address.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS) as string;
        }


        /// <summary>
        /// ASCII encoding turns every non-ASCII character into '?' before hashing, so inputs that
        /// differ only in such characters get the same hash. The 16 hash bytes become 32 uppercase
        /// hex digits.
        /// </summary>
        public static String calculateMD5Hash(String input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compares against local time. If reading the item or its pattern throws, the error is
        /// logged and false is returned, so the item counts as not expired.
        /// </summary>
        public static bool appointmentExpired(AppointmentItem item)
        {
            DateTime now = DateTime.Now;
            try
            {
                // A recurring all-day item is judged by its recurrence end date, any other by its
                // start.
                if (item.AllDayEvent && item.IsRecurring)
                {
                    // use the recurrenence pattern to determine 
                    // this.
                    Microsoft.Office.Interop.Outlook.RecurrencePattern pattern = item.GetRecurrencePattern();
                    return pattern.PatternEndDate < now;
                }
                return item.Start < now;
            }
            catch (System.Exception exc)
            {
                Helpers.Log.error("appointmentExpired:" + exc.Message);
            }
            return false;
        }
        /// <summary>
        /// Returns "" for a missing item or organizer and on error. Otherwise it resolves the
        /// organizer's name to a Recipient, and emailFromRecipient may still give null.
        /// </summary>
        public static String getAppointmentOwnerEmail(AppointmentItem item)
        {
            try
            {
                if ( item == null || item.Organizer == null )
                {
                    return "";
                }
                Recipient r = item.Session.CreateRecipient(item.Organizer);
                return emailFromRecipient(r);
            }
            catch (System.Exception e)
            {
                Helpers.Log.error("getAppointmentOwnerEmail:" + e.Message);
            }
            return "";
        }

/// <summary>
/// The output lines are the subject ("none" if null), the isMeeting flag, AllDayEvent, start and
/// end, then one toSourceString line for each recipient who is not the current user. An error
/// outside the recipient loop returns "".
/// </summary>
public static String appointmentItemToString(AppointmentItem item)
{
    try
    { 
            bool isMeeting = true;
            String email = getAppointmentOwnerEmail(item);
            // An appointment counts as a meeting only when it has an organizer address that is not
            // the current user's.
            if ( email == null || email.Length == 0 ||
                 AccountManager.instance.isCurrentUser(email))
            {
                isMeeting = false;
            }
            StringBuilder sb = new StringBuilder(500);
            String subject = item.Subject == null ? "none" : item.Subject;
            sb.Append(subject);
            sb.Append("\n");
            // Was mail sent to the current user.
            sb.Append(isMeeting);
            sb.Append("\n");
            // whether this is an allday event
            sb.Append(item.AllDayEvent);
            sb.Append("\n");
            // start date
            String start = LorraNo.Helpers.TimeConverter.dateTimeToAbsoluteString(item.Start);
            // end date 
            String end = LorraNo.Helpers.TimeConverter.dateTimeToAbsoluteString(item.End);
            sb.Append(start);
            sb.Append("\n");
            sb.Append(end);
            sb.Append("\n");
            int count = 0;

            foreach (Recipient r in item.Recipients)
            {
                try
                {
                    if (item.RequiredAttendees != null)
                    {
                        item.RequiredAttendees.Contains(r.Name);
                    }
                    // Recipients without a resolvable address are skipped; an error on one
                    // recipient is logged and the loop continues.
                    String email1 = emailFromRecipient(r);
                    if (email1 == null || email1.Length == 0)
                    {
                        continue;
                    }
                    // addIfNotExisting is false, so unknown recipients are not inserted, though
                    // getContact may still rename and update a stored contact.
                    LorraNo.Catalog.Contact contact =
                        LorraNo.Catalog.Contact.getContact(email1, r.Name, false);
                    if (!AccountManager.instance.isCurrentUser(email1))
                    {
                        sb.Append(contact.toSourceString());
                        count++;
                        // The check runs after the increment, so up to 11 recipient lines are
                        // written: the 11th makes count 11 and stops the loop.
                        if (count > 10)
                            break;
                    }
                }
                catch (System.Exception exc)
                {
                    Helpers.Log.error("appointmentItemToString:" + exc.Message + " " + item.Subject);
                }
            }
            return sb.ToString();
    }
    catch (System.Exception)
    {
    }
    return "";
}
/// <summary>
/// Tries an Exchange entry's PrimarySmtpAddress first, then Address if it passes isValidEmail.
/// getEmailFromAddressEntry is the last attempt, reached both when those give nothing and after an
/// error in them. Returns null when all fail.
/// </summary>
public static String emailFromRecipient(Recipient r)
{
    if (r == null)
    {
        return null;
    }
    try
    {
        if (r.AddressEntry != null && r.AddressEntry.Type == "EX")
        {
            ExchangeUser eu = r.AddressEntry.GetExchangeUser();
            if (eu != null)
                return eu.PrimarySmtpAddress;
        }
        if (r.Address != null && Helpers.Utils.isValidEmail(r.Address))
        {
            return r.Address;
        }
    }
    catch (System.Exception e)
    {
        Helpers.Log.error("emailFromRecipient:" + e.StackTrace);
        Helpers.Log.error("emailFromRecipient:" + r.Address);
    }
    try
    {
        if (r.AddressEntry != null )
        {
            return getEmailFromAddressEntry(r.AddressEntry);
        }
    }
    catch ( System.Exception exc )
    {
        Helpers.Log.error("emailFromRecipient 1:" + exc.Message);
    }
    return null;
}

/// <summary>
/// Joins userDataPath, the mroot folder and the date-relative part from TimeConverter.
/// </summary>
public static String dateTimeToArchivePath(DateTime dt)
{
	return LorraNo.Helpers.Utils.userDataPath() + "\\mroot\\" + LorraNo.Helpers.TimeConverter.dateTimeToRelArchivePath(dt);;
}
/// <summary>
/// Prefers an existing itemid.txt. Otherwise it names the file by itemMd5 when one is given, and
/// failing that returns the itemid path even though no such file exists.
/// </summary>
public static String archivePathFromDateAndId(DateTime dt, String itemid,String itemMd5)
{
    String subdir = dateTimeToArchivePath(dt);
    String path = subdir + "\\" + itemid + ".txt";
    System.IO.FileInfo f = new System.IO.FileInfo(path);
    if (f.Exists)
    {
        return path;
    }
    if ( itemMd5 != null && itemMd5.Length > 0)
    {
        return subdir + "\\" + itemMd5 + ".txt";
    }
    return path;
}
/// <summary>
/// Makes the same choice as archivePathFromDateAndId, with the .msg extension.
/// </summary>
public static String archiveMsgPathFromDateAndId(DateTime dt, String itemid, String itemMd5)
{
    String subdir = dateTimeToArchivePath(dt);
    String path = subdir + "\\" + itemid + ".msg";
    System.IO.FileInfo f = new System.IO.FileInfo(path);
    if (f.Exists)
    {
        return path;
    }
    if (itemMd5 != null && itemMd5.Length > 0)
    {
        return subdir + "\\" + itemMd5 + ".msg";
    }
    return path;
}
/// <summary>
/// The folder name is the 32-digit MD5 hex of itemid.
/// </summary>
public static String attachmentDirFromDateAndId(DateTime dt, String itemid)
{
    String subdir = dateTimeToArchivePath(dt);
    String md5sum = calculateMD5Hash(itemid);
    return subdir + "\\" + md5sum;
}
/// <summary>
/// Recipients is 1-based, so the index is 1..Count; -1 means not found. The comparison ignores
/// case.
/// </summary>
public static int findAttendeeIndex(AppointmentItem item,string email)
{
    // Count is read again on each pass. An error on one recipient is logged and the search goes
    // on; email must be non-null.
    for ( int i = 1; i <= item.Recipients.Count; i++)
    {
        try
        {
            String email1 = OLUtils.emailFromRecipient(item.Recipients[i]);
            if (email1 != null && email.Equals(email1, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        catch (System.Exception exc)
        {
            Helpers.Log.error("findAttendeeIndex:" + exc.Message);
        }
    }
    return -1;
}

    }

}
