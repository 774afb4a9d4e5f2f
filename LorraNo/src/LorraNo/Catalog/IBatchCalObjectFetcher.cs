/*
 * Collects calendar objects passed to it as a listener and hands them to the wrapped listener only
 * when flush is called, while subclasses supply the SQL for each batch through nextBatchSql.
 * processCalObject always returns true, so a fetch is never cut short, and widens the id bounds
 * kept in m_minId and m_maxId. flush replays the buffer in arrival order, then empties it.
 */
using System.Collections.Generic;

namespace LorraNo.Catalog
{
    public abstract class IBatchCalObjectFetcher : ICalObjectListener
    {
        private List<CalObject> m_objects = new List<CalObject>();
        protected long m_minId;
        protected long m_maxId;

        private ICalObjectListener m_impl;
        
        public IBatchCalObjectFetcher(ICalObjectListener impl)
        {
            m_impl = impl;
        }

        public abstract string nextBatchSql();
        public ICalObjectBinder createCalObjectBinder()
        {
            return m_impl.createCalObjectBinder();
        }

        public bool processCalObject(CalObject calObject)
        {
            long id = calObject.id;
            m_minId = m_minId > id ? id : m_minId;
            m_maxId = m_maxId > id ? m_maxId : id;
            m_objects.Add(calObject);
            return true;
        }

        public void flush()
        {
            for (int i = 0; i < m_objects.Count; i++)
            {
                m_impl.processCalObject(m_objects[i]);
            }
            m_objects.Clear();
        }
    }
}
