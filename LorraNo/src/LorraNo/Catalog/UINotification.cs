/*
 * Holds a user-interface notification made of an id, an optional message and its creation time,
 * and can serialise it to a three-line text form; GmailFailure is a preset logon-failure notice.
 */
using System;
using System.Linq;
using System.Text;
using LorraNo.Common;
using LorraNo.Helpers;

namespace LorraNo.Catalog
{
    public class UINotification
    {
        public const String MSG_GMAIL_FAILURE = "Failed to logon to GMail";

        protected NotificationId m_id;
        protected String m_msg;
        protected DateTime m_timeStamp;
        protected bool m_remove;


        /// <summary>
        /// Message constructor; the timestamp is the local time when the notification object is
        /// created.
        /// </summary>
        public UINotification(NotificationId id, String msg)
        {
            m_id = id;
            m_msg = msg;
            m_timeStamp = DateTime.Now;
        }

        /// <summary>
        /// Constructor for removal notices; it sets no message, so toSourceString returns an empty
        /// string for these.
        /// </summary>
        public UINotification(NotificationId id, bool remove)
        {
            m_id = id;
            m_remove = remove;
            m_timeStamp = DateTime.Now;
        }

        /// <summary>
        /// Produces the numeric id, the message and the timestamp in seconds on separate lines,
        /// e.g. id 3 with "Failed to logon to GMail" gives "3", that message, then the seconds
        /// value.
        /// </summary>
        public String toSourceString()
        {
            if (m_msg == null)
            {
                return "";            
            }
            StringBuilder b  = new StringBuilder(100);
            b.Append((int)m_id);
            b.Append("\n");
            b.Append(m_msg);
            b.Append("\n");
            b.Append(TimeConverter.dateTimeToSecond(m_timeStamp));
            return b.ToString();
        }

        public bool remove{set{m_remove = value;} get{return m_remove;}}

        public NotificationId id { set { m_id = value; } get { return m_id; } }

        public String message { set { m_msg = value; } get { return m_msg;}}
    }

    /// <summary>
    /// Fixed id and message, so no other state needs to be set.
    /// </summary>
    public class GmailFailure:UINotification {
        public GmailFailure():base(NotificationId.GMAIL_FAILURE, UINotification.MSG_GMAIL_FAILURE) {}
    }


}
