/*
 * Collects CalObjects handed in one at a time through processCalObject into a list that callers
 * then read by count or index. Each concrete fetcher names the binder that turns a
 * SqliteDataReader row into its own kind of CalObject, as IDPairFetcher does with IDPairBinder.
 */
using System.Collections.Generic;

namespace LorraNo.Catalog
{
    public abstract class CalObjectFetcher : ICalObjectListener
    {
        private List<CalObject> m_objs = new List<CalObject>();

        /// <summary>
        /// Returns the live list rather than a copy, so changes made through it show in count and
        /// getCalObject.
        /// </summary>
        public  List<CalObject> objects
        {
            get { return m_objs;}
        }

        public abstract ICalObjectBinder createCalObjectBinder();

        /// <summary>
        /// Called by other classes
        /// </summary>
        /// <param name="obj"></param>
        public bool processCalObject(CalObject obj)
        {
            m_objs.Add(obj);
            // Every object is kept, duplicates included, and true is returned each time.
            return true;
        }

        /// <summary>
        /// Get the total count of the object we get.
        /// </summary>
        /// <returns></returns>
        public int count()
        {
            return m_objs.Count;
        }

        public CalObject getCalObject(int index)
        {
            return m_objs[index];
        }
    }

    public class IDPairFetcher : CalObjectFetcher
    {

        public override ICalObjectBinder createCalObjectBinder()
        {
            return new IDPairBinder();
        }
    }
}
