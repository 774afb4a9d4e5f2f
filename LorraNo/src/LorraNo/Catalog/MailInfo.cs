using System;
using System.Collections.Generic;
using System.Text;

namespace LorraNo.Catalog
{
    /// <summary>
    /// What the page is told about one mail: its subject, entry id, time, reminder time, sender and
    /// the other recipients.
    /// </summary>
    public class MailInfo
    {
        private String m_subject;
        private List<Contact> m_recipients = new List<Contact>();

        public Contact sender;
        public String entryId;
        public long timeStamp;
        public long reminderTime;

        public MailInfo(String subject, String entryId, long timeStamp)
        {
            m_subject = subject;
            this.entryId = entryId;
            this.timeStamp = timeStamp;
        }

        public void addRecipient(Contact c)
        {
            m_recipients.Add(c);
        }

        /// <summary>
        /// Subject, entry id, time stamp and reminder time on a line each, then the sender's and
        /// each recipient's contact line.
        /// </summary>
        public String toSourceString()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append(m_subject).Append("\n");
            sb.Append(entryId).Append("\n");
            sb.Append(timeStamp).Append("\n");
            sb.Append(reminderTime).Append("\n");
            sb.Append(sender.toSourceString());
            foreach (Contact c in m_recipients)
            {
                sb.Append(c.toSourceString());
            }
            return sb.ToString();
        }
    }
}
