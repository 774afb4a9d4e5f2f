/*
 * Caches one BusyMap per email address in a process-wide BusyMapCache singleton, with every read
 * and write locked on the instance. A map is returned only when the requested time falls inside
 * the window its chart covers. A new entry for an email replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using LorraNo.Common;


namespace LorraNo.Shared
{
    public class BusyMap
    {
        public System.DateTime start;
        public string busyChart;
        public BusyMap(DateTime dt, string busyChart)
        {
            this.start     = dt;
            this.busyChart = busyChart;
        }
    }

    public class BusyMapCache
    {
        public static BusyMapCache inst = new BusyMapCache();

        private Dictionary<string, BusyMap> m_entries = new Dictionary<string, BusyMap>();
        private BusyMapCache()
        {
            
        }
        public static BusyMapCache instance()
        {
            return inst;
        }

        public void clear()
        {
            lock (this)
            {
                m_entries.Clear();
            }
        }

        public BusyMap getBusyMap(string email, DateTime dt)
        {
            lock (this)
            {

                if (!m_entries.ContainsKey(email)) {
                    return null;
                }
                BusyMap bm = m_entries[email];

                int chLen = bm.busyChart.Length;
                // The window ends at start plus half the chart length minus 24 hours, using
                // integer division. A 96-character chart gives 48 - 24 = 24 hours. Any chart
                // shorter than 48 characters gives an end before start, so no time matches.
                DateTime end = bm.start.AddHours((chLen / 2) - 24);
                if (bm.start <= dt && dt <= end)
                    return bm;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return null;
            }
        }

        public void addBusyMapEntry(string email, BusyMap entry)
        {
            lock(this)
            {
                // Removing first means a repeated email replaces its entry, instead of Add
                // throwing on the duplicate key.
                m_entries.Remove(email);
                m_entries.Add(email, entry);
                
            }
        }
    }
}
