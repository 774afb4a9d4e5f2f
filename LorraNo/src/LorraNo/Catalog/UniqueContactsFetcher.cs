/*
 * Gathers the contacts a listener enumeration hands it, keeping one contact per email address, and
 * joins their source strings into a single text.
 */
using System.Text;
using System.Collections.Generic;

namespace LorraNo.Catalog
{
    public class UniqueContactsFetcher : ICalObjectListener
    {
        Dictionary<string, Contact> contacts = new Dictionary<string, Contact>();

        public bool processCalObject(CalObject obj)
        {
            // Each object must be a Contact. For a repeated email the first contact seen is kept
            // and later ones are dropped. It always returns true, so the enumeration is never
            // stopped from here.
            Contact c = (Contact)obj;
            
            if (!contacts.ContainsKey(c.email))
            {
                contacts.Add(c.email, c);
            }

            return true;
        }

        public ICalObjectBinder createCalObjectBinder()
        {
            return new ContactBinder();
        }

        public string getResult()
        {
            StringBuilder sb = new StringBuilder(1000);

            foreach(Contact c in contacts.Values) {
                sb.Append(c.toSourceString());
            }

            return sb.ToString();
        }
    }
}
