/*
 * Caches Google busy times per user, with user names lowercased so lookups ignore case. Saving or
 * removing a user's times replaces the entry under a lock. getBusyMap folds the intervals of one
 * day into a 48-bit mask of half-hour slots.
 */
using System;
using System.Collections.Generic;
using Google.GData.Extensions;

namespace LorraNo.GData
{
    /// <summary>
    /// The busy times fetched from Google, per user.
    /// </summary>
    public class GCalBusyFreeCache
    {
        private static readonly GCalBusyFreeCache inst = new GCalBusyFreeCache();
        private Dictionary<String, List<When>> m_times = new Dictionary<String, List<When>>();

        public static GCalBusyFreeCache instance { get { return inst; } }

        public void saveTimes(String user, List<When> times)
        {
            lock (m_times)
            {
                // The list itself is stored. A caller that changes it afterwards changes the
                // cached times.
                m_times[user.ToLower()] = times;
            }
        }

        public void removeTimes(String user)
        {
            lock (m_times)
            {
                m_times.Remove(user.ToLower());
            }
        }

        /// <summary>
        /// Bit i is set when the user is busy in the i-th half hour of the day, as in
        /// OLBusyMapFetcher's maps.
        /// </summary>
        public ulong getBusyMap(String user, DateTime day)
        {
            ulong busyMap = 0;
            lock (m_times)
            {
                List<When> times;
                if (user == null || !m_times.TryGetValue(user.ToLower(), out times))
                {
                    // A null user or a user with no entry gives 0, the same as being free all day.
                    return 0;
                }
                // 48 slots of 30 minutes cover 24 hours from midnight. An interval that only
                // touches a slot's edge does not count: 09:15 to 10:00 sets bits 18 and 19
                // (0xC0000) but not bit 20.
                for (int i = 0; i < 48; i++)
                {
                    DateTime start = day.Date.AddMinutes(30 * i);
                    foreach (When w in times)
                    {
                        if (w.StartTime < start.AddMinutes(30) && w.EndTime > start)
                        {
                            // 1UL is needed because an int shift would wrap for slots of 32 and
                            // above.
                            busyMap |= 1UL << i;
                            break;
                        }
                    }
                }
            }
            return busyMap;
        }
    }
}
