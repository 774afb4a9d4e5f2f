// Stands in for Google's GData .NET client, namespaces Google.Contacts and Google.GData.Contacts,
// and for the contacts service behind it: contacts and groups kept in the account file of
// StandInAccount.
using System;
using System.Collections.Generic;
using System.Linq;
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;
using Newtonsoft.Json;

namespace Google.GData.Contacts
{
    public class ContactsQuery
    {
        public ContactsQuery(string uri)
        {
        }

        public static string CreateContactsUri(string user)
        {
            return "https://www.google.com/m8/feeds/contacts/" + user + "/full";
        }

        /// <summary>
        /// Only contacts changed at or after this time.
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Only members of the group with this Id.
        /// </summary>
        public string Group { get; set; }
    }

    public class GroupMembership
    {
        /// <summary>
        /// The Id of the group.
        /// </summary>
        public string HRef { get; set; }
    }
}

namespace Google.Contacts
{
    public class Contact
    {
        public Contact()
        {
            Emails = new List<EMail>();
            Phonenumbers = new List<PhoneNumber>();
            PostalAddresses = new List<StructuredPostalAddress>();
            GroupMembership = new List<GroupMembership>();
        }

        [JsonProperty]
        internal string Id { get; set; }

        /// <summary>
        /// Set by the service on insert and update.
        /// </summary>
        [JsonProperty]
        internal DateTime Updated { get; set; }

        public Name Name { get; set; }

        public List<EMail> Emails { get; private set; }

        [JsonIgnore]
        public EMail PrimaryEmail
        {
            get
            {
                return Emails.Find(e => e.Primary);
            }
        }

        public List<PhoneNumber> Phonenumbers { get; private set; }

        public List<StructuredPostalAddress> PostalAddresses { get; private set; }

        public List<GroupMembership> GroupMembership { get; private set; }
    }

    public class Group
    {
        public string Title { get; set; }

        /// <summary>
        /// Assigned by the service on insert.
        /// </summary>
        [JsonProperty]
        public string Id { get; internal set; }
    }

    /// <summary>
    /// Each request loads the account's file and fails when it is missing or its password differs;
    /// each change is saved to the file at once. Inserts go by the entry's type, Contact or Group,
    /// whatever feed they name; Get, Update and Delete work on contacts.
    /// </summary>
    public class ContactsRequest
    {
        private RequestSettings settings;

        public ContactsRequest(RequestSettings settings)
        {
            this.settings = settings;
        }

        public Feed<Group> GetGroups()
        {
            return new Feed<Group>(signIn().Groups);
        }

        public Feed<Contact> GetContacts()
        {
            return new Feed<Contact>(signIn().Contacts);
        }

        public Feed<T> Get<T>(ContactsQuery query) where T : class
        {
            return new Feed<T>(signIn().Contacts
                .Where(c => c.Updated >= query.StartDate
                    && (query.Group == null || c.GroupMembership.Exists(g => g.HRef == query.Group)))
                .Cast<T>());
        }

        public T Insert<T>(Uri feedUri, T entry) where T : class
        {
            return insert(entry);
        }

        public T Insert<T>(Feed<T> feed, T entry) where T : class
        {
            return insert(entry);
        }

        public T Update<T>(T entry) where T : class
        {
            StandInAccount account = signIn();
            Contact contact = StandInAccount.copy((Contact)(object)entry);
            int index = indexOf(account, contact);
            contact.Updated = DateTime.Now;
            account.Contacts[index] = contact;
            account.save();
            return (T)(object)contact;
        }

        public void Delete<T>(T entry) where T : class
        {
            StandInAccount account = signIn();
            account.Contacts.RemoveAt(indexOf(account, (Contact)(object)entry));
            account.save();
        }

        private T insert<T>(T entry) where T : class
        {
            StandInAccount account = signIn();
            T stored = StandInAccount.copy(entry);
            bool named = false;
            Group group = stored as Group;
            if (group != null)
            {
                group.Id = StandInAccount.newId(ref named);
                account.Groups.Add(group);
            }
            else
            {
                Contact contact = (Contact)(object)stored;
                contact.Id = StandInAccount.newId(ref named);
                contact.Updated = DateTime.Now;
                account.Contacts.Add(contact);
            }
            account.save();
            return stored;
        }

        private static int indexOf(StandInAccount account, Contact contact)
        {
            int index = account.Contacts.FindIndex(c => c.Id == contact.Id);
            if (index < 0)
            {
                throw new InvalidOperationException("No contact " + contact.Id);
            }
            return index;
        }

        private StandInAccount signIn()
        {
            return StandInAccount.signIn(settings.User, settings.Password);
        }
    }
}
