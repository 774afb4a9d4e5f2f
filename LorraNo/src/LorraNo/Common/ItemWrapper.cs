/*
 * Gives one interface over mail items, meeting requests and appointments, so callers can read the
 * sender, recipients, CCs, date, subject, body, attachments and conversation data without knowing
 * the item type. createWrapper tries a mail cast first, then a meeting cast, then an appointment
 * cast, and returns null when none fits. The static helpers write contacts as comma-separated
 * "Name <email>" lists. MailWrapper parses its CC text into a set of normalized names once, and
 * its recipient and CC lists split the item's recipients by that set. itemMd5 hashes the sender,
 * time and subject into a key for an item.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using System.Text;
using LorraNo.Helpers;
using System.Collections.Generic;
using LorraNo.Shared;
using LorraNo.Catalog;
using LorraNo.Common;
using Exception = System.Exception;

namespace LorraNo.Common
{
    public abstract class ItemWrapper
    {
        public abstract string getSenderMail();
        public abstract string getSender();
        public abstract string getRecipients();
        public abstract string getCCs();
        public abstract DateTime getDateTime();
        public abstract bool isMail();
        public abstract string getDate();
        public abstract string getMessageId();
        public abstract string getSubject();
        public abstract string getMessageType();
        public abstract string getAttachmentHeader();
        public abstract string getConversationId();
        public abstract string getConversationIndex();
        public abstract string getConversationTopic();
        public abstract string getBody();
        public abstract Attachments getAttachments();
        public abstract void saveAs(String path);
        public abstract void deleteItem();
        public abstract string getSenderName();

        /// <summary>
        /// Concatenates the lower-cased sender text, the item time as a Windows file time and the
        /// subject, with no separator, and hashes the result. Items that match in these three give
        /// the same hash, whatever their type.
        /// </summary>
        public static string itemMd5(ItemWrapper item)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(item.getSender().ToLower());
            sb.Append(item.getDateTime().ToFileTime());
            sb.Append(item.getSubject());
            return OLUtils.calculateMD5Hash(sb.ToString());
        }

        /// <summary>
        /// Casting a COM object that does not support the interface throws; the exception is
        /// swallowed and null is returned, which is what lets createWrapper move on to the next
        /// type.
        /// </summary>
        public static ItemWrapper toMail(object item)
        {
            try
            {
                var mitem = (Microsoft.Office.Interop.Outlook.MailItem)item;
                if (mitem != null)
                {
                    return new MailWrapper(mitem);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static ItemWrapper toMeeting(object item)
        {
            try
            {
                var mitem = (Microsoft.Office.Interop.Outlook.MeetingItem)item;
                if (mitem != null)
                {
                    return new MeetingWrapper(mitem);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static ItemWrapper toAppointment(object item)
        {
            try
            {
                var mitem = (Microsoft.Office.Interop.Outlook.AppointmentItem)item;
                if (mitem != null)
                {
                    return new ApptWrapper(mitem);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// The first cast that succeeds decides the wrapper, and any other kind of item gives null.
        /// </summary>
        public static ItemWrapper createWrapper(object item)
        {
            ItemWrapper wrapper = toMail(item);
            if (wrapper != null)
            {
                return wrapper;
            }

            wrapper = toMeeting(item);
            if (wrapper != null)
            {
                return wrapper;
            }
            return toAppointment(item);
        }

        /// <summary>
        /// Produces "Name &lt;email&gt;", with the name from Contact.getName(). Because it uses the
        /// same name form as the CC set, the two can be compared.
        /// </summary>
        public static String formatMailContact(Contact c)
        {
            StringBuilder sb = new StringBuilder(40);
            sb.Append(c.getName());
            sb.Append(" <");
            sb.Append(c.email);
            sb.Append(">");
            return sb.ToString();
        }

        /// <summary>
        /// Splits the CC display text on semicolons and normalizes each trimmed part; a null list
        /// gives an empty set. E.g. "'Doe, John'; Ann Lee" gives {"John Doe", "Ann Lee"}. A
        /// trailing semicolon adds an empty entry.
        /// </summary>
        public static HashSet<String> extractCC(String ccList)
        {
            HashSet<String> s = new HashSet<string>();
            if (ccList != null)
            {
                String[] parts = ccList.Split(';');
                foreach (String p in parts)
                {
                    String t = normalizeName(p.Trim());
                    s.Add(t);
                }
            }
            return s;
        }

        /// <summary>
        /// Strips one leading and one trailing quote, then puts the parts after the first comma
        /// before the first part, as Contact.getName() gives it, e.g. "'Doe, John'" becomes
        /// "John Doe". Throws on a null name.
        /// </summary>
        public static String normalizeName(String aName)
        {
            if (aName.StartsWith("'"))
            {
                aName = aName.Substring(1);
            }
            if (aName.EndsWith("'"))
            {
                aName = aName.Substring(0, aName.Length - 1);
            }
            if (aName.Contains(","))
            {
                String[] components = aName.Split(',');
                String first = components[0];
                String rest = "";
                // With several commas the later parts are joined by single spaces, e.g. "Doe,
                // John, Jr" becomes "John Jr Doe". "Doe," becomes " Doe", with a leading space.
                for (int i = 1; i < components.Length; i++)
                {
                    rest += components[i].Trim();
                    if (i < components.Length - 1)
                    {
                        rest += " ";
                    }
                }
                aName = rest + " " + first;
            }
            return aName;
        }

        /// <summary>
        /// Lists, comma-separated, each recipient whose address resolves and whose contact name is
        /// not in ccSet, so recipients named in the CC text are left out. Recipients with no
        /// address are skipped, and a recipient that throws is logged and skipped.
        /// </summary>
        public static String formatRecipient(Microsoft.Office.Interop.Outlook.Recipients recipients, HashSet<String> ccSet)
        {
            StringBuilder sb = new StringBuilder(100);
            foreach (Microsoft.Office.Interop.Outlook.Recipient recipient in recipients)
            {
                try
                {
                    String email = OLUtils.emailFromRecipient(recipient);
                    String aName = recipient.Name;
                    if (email == null)
                    {
                        continue;
                    }
                    Contact c = Contact.getContact(email, aName, false/*catalog*/);
                    // Matches by name: extractCC gives the CC text's names in getName()'s form.
                    if (ccSet.Contains(c.getName()))
                    {
                        continue;
                    }
                    if (sb.Length > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(formatMailContact(c));
                }
                catch (Exception err)
                {
                    Log.error("writeRecipients:" + err.Message);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The complement of formatRecipient: it keeps only recipients whose getName() is in ccSet.
        /// A CC recipient whose contact name does not match its text in the CC line is listed by
        /// formatRecipient instead.
        /// </summary>
        public static String formatCCs(Microsoft.Office.Interop.Outlook.Recipients recipients, HashSet<String> ccSet)
        {
            StringBuilder sb = new StringBuilder(100);
            foreach (Microsoft.Office.Interop.Outlook.Recipient recipient in recipients)
            {
                try
                {
                    String email = OLUtils.emailFromRecipient(recipient);
                    String aName = recipient.Name;
                    if (email == null)
                    {
                        continue;
                    }
                    Contact c = Contact.getContact(email, aName, false/*catalog*/);
                    if (ccSet.Contains(c.getName()))
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(",");
                        }
                        sb.Append(formatMailContact(c));
                    }
                }
                catch (Exception err)
                {
                    Log.error("formatCCs:" + err.Message);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Comma-joins the attachment file names, leaving out those starting with "image00". An
        /// item whose attachments all have such names gives the empty string.
        /// </summary>
        public static String formatAttachmentHeader(Microsoft.Office.Interop.Outlook.Attachments attachments)
        {
            StringBuilder sb = new StringBuilder(200);
            foreach (Attachment attachment in attachments)
            {
                if (attachment.FileName.StartsWith("image00"))
                {
                    continue; //skip inline images
                }
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }
                sb.Append(attachment.FileName);
            }
            return sb.ToString();
        }
    }

    public class MailWrapper : ItemWrapper
    {
        MailItem item;
        /// <summary>
        /// Filled from the item's CC text in the constructor and read by getRecipients and getCCs,
        /// so both lists follow the CC line as it stood when the wrapper was made.
        /// </summary>
        private HashSet<String> ccSet;

        public MailWrapper(MailItem mitem)
        {
            item = mitem;
            ccSet = extractCC(item.CC);
        }

        public override string getSenderName()
        {
            return MailManager.extractNameFromMailItem(item);
        }

        public override void deleteItem()
        {
            item.Delete();
        }

        public override void saveAs(string path)
        {
            item.SaveAs(path);
        }

        public override Microsoft.Office.Interop.Outlook.Attachments getAttachments()
        {
            return item.Attachments;
        }

        public override string getMessageType()
        {
            return "email";
        }

        public override string getSenderMail()
        {
            return OLUtils.GetSenderSMTPAddress(item);
        }

        /// <summary>
        /// Returns "" when no contact can be built from the item; otherwise returns "Name
        /// &lt;email&gt;".
        /// </summary>
        public override string getSender()
        {
            Contact c = MailManager.contactFromItem(item, false/*catalog*/);
            if (c == null)
            {
                return "";
            }
            return formatMailContact(c);
        }

        public override string getRecipients()
        {
            return formatRecipient(item.Recipients, ccSet);
        }

        public override string getCCs()
        {
            return formatCCs(item.Recipients, ccSet);
        }

        public override DateTime getDateTime()
        {
            return item.ReceivedTime;
        }

        public override bool isMail()
        {
            return true;
        }

        public override string getDate()
        {
            // The "r" format does not convert to UTC by itself, so the conversion comes first;
            // without it, local time would be printed with a GMT label.
            return string.Format("{0:r}", item.ReceivedTime.ToUniversalTime());
        }

        public override string getMessageId()
        {
            return item.EntryID;
        }

        public override string getSubject()
        {
            return item.Subject;
        }

        public override string getAttachmentHeader()
        {
            return formatAttachmentHeader(item.Attachments);
        }

        public override string getConversationTopic()
        {
            return item.ConversationTopic;
        }

        public override string getConversationIndex()
        {
            return item.ConversationIndex;
        }

        public override string getBody()
        {
            if (item.Body == null)
            {
                return "";
            }
            return item.Body;
        }

        /// <summary>
        /// When Utils.isOutlook07() is true, the ID is the first 10 characters of
        /// ConversationIndex, or "" when the index is missing or shorter. Otherwise it comes from
        /// the item's Conversation object. Any exception gives "" in both branches.
        /// </summary>
        public override string getConversationId()
        {
            if (Utils.isOutlook07())
            {
                try
                {
                    if (item.ConversationIndex != null && item.ConversationIndex.Length >= 10)
                    {
                        return item.ConversationIndex.Substring(0, 10);
                    }
                }
                catch (Exception)
                {
                }
                return "";
            }
            else
            {
                try
                {
                    return item.GetConversation().ConversationID;
                }
                catch (Exception)
                {
                }
                return "";
            }
        }
    }

    /// <summary>
    /// Wraps a meeting request. It has no CC set, so every resolvable recipient goes to
    /// getRecipients and getCCs is always empty.
    /// </summary>
    public class MeetingWrapper : ItemWrapper
    {
        MeetingItem item;

        public MeetingWrapper(MeetingItem mitem)
        {
            item = mitem;
        }

        public override string getSenderName()
        {
            return item.SenderName;
        }

        public override void deleteItem()
        {
            item.Delete();
        }

        public override void saveAs(string path)
        {
            item.SaveAs(path);
        }

        public override Microsoft.Office.Interop.Outlook.Attachments getAttachments()
        {
            return item.Attachments;
        }

        public override string getMessageType()
        {
            return "Meeting";
        }

        public override string getSenderMail()
        {
            return OLUtils.GetSenderSMTPAddress(item);
        }

        /// <summary>
        /// Builds the contact from the sender's SMTP address and display name, and gives "" if
        /// getContact yields null.
        /// </summary>
        public override string getSender()
        {
            String senderMail = OLUtils.GetSenderSMTPAddress(item);
            String senderName = item.SenderName;
            Contact c = Contact.getContact(senderMail, senderName, false/*catalog*/);
            if (c == null)
            {
                return "";
            }
            return formatMailContact(c);
        }

        public override string getRecipients()
        {
            return formatRecipient(item.Recipients, new HashSet<String>());
        }

        public override string getCCs()
        {
            return "";
        }

        public override DateTime getDateTime()
        {
            return item.ReceivedTime;
        }

        public override bool isMail()
        {
            return false;
        }

        public override string getDate()
        {
            return string.Format("{0:r}", item.ReceivedTime.ToUniversalTime());
        }

        public override string getMessageId()
        {
            return item.EntryID;
        }

        public override string getSubject()
        {
            return item.Subject;
        }

        public override string getAttachmentHeader()
        {
            return formatAttachmentHeader(item.Attachments);
        }

        public override string getConversationTopic()
        {
            return item.ConversationTopic;
        }

        public override string getConversationIndex()
        {
            return item.ConversationIndex;
        }

        public override string getBody()
        {
            if (item.Body == null)
            {
                return "";
            }
            return item.Body;
        }

        public override string getConversationId()
        {
            if (Utils.isOutlook07())
            {
                try
                {
                    if (item.ConversationIndex != null && item.ConversationIndex.Length >= 10)
                    {
                        return item.ConversationIndex.Substring(0, 10);
                    }
                }
                catch (Exception)
                {
                }
                return "";
            }
            else
            {
                try
                {
                    return item.GetConversation().ConversationID;
                }
                catch (Exception)
                {
                }
                return "";
            }
        }
    }

    /// <summary>
    /// Wraps an appointment. The organizer text serves as both sender name and sender, the sender
    /// mail is empty, and Start is the item time.
    /// </summary>
    public class ApptWrapper : ItemWrapper
    {
        private AppointmentItem item;

        public ApptWrapper(AppointmentItem aitem)
        {
            item = aitem;
        }

        public override string getSenderName()
        {
            return item.Organizer;
        }

        public override void deleteItem()
        {
            item.Delete();
        }

        public override void saveAs(string path)
        {
            item.SaveAs(path);
        }

        public override Microsoft.Office.Interop.Outlook.Attachments getAttachments()
        {
            return item.Attachments;
        }

        public override string getMessageType()
        {
            return "Appointment";
        }

        public override string getSenderMail()
        {
            return "";
        }

        /// <summary>
        /// Returns the organizer text unchanged rather than in "Name &lt;email&gt;" form, so
        /// itemMd5 hashes that text for appointments.
        /// </summary>
        public override string getSender()
        {
            return item.Organizer;
        }

        public override string getRecipients()
        {
            return formatRecipient(item.Recipients, new HashSet<String>());
        }

        public override string getCCs()
        {
            return "";
        }

        public override DateTime getDateTime()
        {
            return item.Start;
        }

        public override bool isMail()
        {
            return false;
        }

        public override string getDate()
        {
            return string.Format("{0:r}", item.Start.ToUniversalTime());
        }

        public override string getMessageId()
        {
            return item.EntryID;
        }

        public override string getSubject()
        {
            return item.Subject;
        }

        public override string getAttachmentHeader()
        {
            return formatAttachmentHeader(item.Attachments);
        }

        public override string getConversationTopic()
        {
            return item.ConversationTopic;
        }

        public override string getConversationIndex()
        {
            return item.ConversationIndex;
        }

        /// <summary>
        /// Unlike the other wrappers, this guards the Body read, and any exception gives "".
        /// </summary>
        public override string getBody()
        {
            try
            {
                if (item.Body == null)
                {
                    return "";
                }
                return item.Body;
            }
            catch (Exception)
            {
            }
            return "";
        }

        public override string getConversationId()
        {
            if (Utils.isOutlook07())
            {
                try
                {
                    if (item.ConversationIndex != null && item.ConversationIndex.Length >= 10)
                    {
                        return item.ConversationIndex.Substring(0, 10);
                    }
                }
                catch (Exception)
                {
                }
                return "";
            }
            else
            {
                try
                {
                    return item.GetConversation().ConversationID;
                }
                catch (Exception)
                {
                }
                return "";
            }
        }
    }
}
