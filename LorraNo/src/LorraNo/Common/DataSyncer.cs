/*
 * Drives a subclass's doSync from a polling loop. After a 15-second pause it ticks once a second
 * until the shared StateControl reports stop. It calls doSync when the round number is a multiple
 * of getInterval or runNow returns true. The round number advances only when a tick reports
 * success, so a failed sync is retried on the next tick without moving the schedule.
 */
using System;
using System.Threading;
using LorraNo.Catalog;
using LorraNo.Helpers;

namespace LorraNo.Common
{
    public abstract class DataSyncer
    {
        protected StateControl m_ctl = StateControl.instance;
        public DataSyncer()
        {
        }

        public void sync()
        {
            // With the default interval of 300, rounds 0, 300 and 600 sync, which is about every
            // five minutes if no tick fails.
            long round = 0;
            getInterval();
            Thread.Sleep(15000);
            while (!m_ctl.stop)
            {
                if (doSync(round))
                    round++;
                Thread.Sleep(1000);
            }
        }

        private bool doSync(long round)
        {
            bool ret = true;
            try
            {
                // When delayed() is true, round 0 counts as done without syncing, so the first
                // real sync waits a full interval.
                if (delayed() && round == 0)
                    return true;

                int interval = getInterval();
                if (round%interval == 0 || runNow())
                {
                    ret = doSync();
                }
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
            catch (Exception e)
            {
              Log.error("DataSyncer.doSync():" + e.Message);
              // Returning false keeps round unchanged, so the next tick runs this round again.
              ret = false;
            }           
            return ret;            
        }

        public virtual bool stop()
        {
            return m_ctl.stop;
        }

        protected abstract bool doSync();           

        protected virtual int getInterval()
        {
            return 300; // 5 minutes
        }

        protected virtual bool runNow()
        {
            return false;
        }
        
        protected virtual bool delayed()
        {
            return false;
        }
        
    }
}
