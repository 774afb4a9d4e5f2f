/*
 * Keeps the page's notices in a dictionary keyed by id. Setters from any thread replace or remove
 * entries under a lock on the dictionary. The page reads them all at once as text.
 */
using System;
using System.Collections.Generic;
using LorraNo.Catalog;

namespace LorraNo.Common
{
    /// <summary>
    /// The notices the page shows, at most one per id.
    /// </summary>
    public class NotificationCenter
    {
        private static readonly NotificationCenter inst = new NotificationCenter();
        private Dictionary<NotificationId, UINotification> m_notifications = new Dictionary<NotificationId, UINotification>();

        public static NotificationCenter instance { get { return inst; } }

        public void setNotification(UINotification notification)
        {
            lock (m_notifications)
            {
                // The indexer overwrites any notice with the same id, so the last one set wins.
                m_notifications[notification.id] = notification;
            }
        }

        public void unsetNotification(NotificationId id)
        {
            lock (m_notifications)
            {
                m_notifications.Remove(id);
            }
        }

        public String notificationSource()
        {
            List<String> sources = new List<String>();
            // The texts are built under the lock and joined after it is released. The order of
            // Values is not defined.
            lock (m_notifications)
            {
                foreach (UINotification n in m_notifications.Values)
                {
                    sources.Add(n.toSourceString());
                }
            }
            // With no notices this returns an empty string.
            return String.Join("\n", sources.ToArray());
        }
    }
}
