/*
 * Wraps one contacts request, authenticated by user name and password, for reading groups and
 * contacts and for inserting, updating and deleting them. The read methods push each entry to a
 * listener callback, which can stop the loop by returning false. Variants narrow the feed to one
 * group, to entries changed since a given time, or both. Exceptions are caught in every method and
 * turned into false or null, so callers see no exception from this class.
 */
using System;

using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;
using Google.Contacts;
using LorraNo.Helpers;

namespace LorraNo.GData
{
    public class GContactClient
    {
        private string user;
        private string pass;
        private String appName = "LorraNo";
        private ContactsRequest contactRequest;

        public GContactClient(string user, string password)
        {
            this.user = user;
            this.pass = password;
            contactRequest = createRequest();
        }

        /// <summary>
        /// With AutoPaging on, the library fetches further pages while the feed is enumerated.
        /// Those network calls happen inside the foreach loops, which are covered by each method's
        /// try block.
        /// </summary>
        private ContactsRequest createRequest()
        {
            RequestSettings rs = new RequestSettings(appName, user, pass);
            rs.AutoPaging = true;
        
            return new ContactsRequest(rs);
        }

        public bool getAllGroups(GContactGroupListener l)
        {
            try
            {
                Feed<Group> groupFeed = contactRequest.GetGroups();

                foreach (Group g in groupFeed.Entries)
                {
                    // A false return from the listener stops the enumeration. Errors are logged
                    // and give false, so callers can tell a failure from an empty list.
                    if (!l.processGroup(g)) break;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.error("getAllGroups:" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// StartDate limits the feed to entries changed since modifiedSince. Here a false from the
        /// listener makes the method return false, so callers cannot tell a stop from a failure. In
        /// getAllGroups a stop still returns true.
        /// </summary>
        public bool getAllContact(GContactListener l, DateTime modifiedSince)
        {
            try
            {
                // "default" selects the contacts feed of the account the request was authenticated
                // as.
                ContactsQuery query = new ContactsQuery(ContactsQuery.CreateContactsUri("default"));
                query.StartDate = modifiedSince;

                Feed<Contact> feed = contactRequest.Get<Contact>(query);

                foreach (Contact c in feed.Entries)
                {
                    if (!l.processContact(c)) return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Log.error("getAllContact 1 " + e.Message);
            }
            return false;
        }

        public bool getAllContact(GContactListener l)
        {
            try
            {
                Feed<Contact> feed = contactRequest.GetContacts();

                foreach (Contact c in feed.Entries)
                {
                    if (!l.processContact(c)) return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.error("getAllContact " + e.Message);
            }
            return false;
        }

        public bool getAllContactInGroup(GContactListener l, Group g)
        {
            try
            {
                ContactsQuery query = new ContactsQuery(ContactsQuery.CreateContactsUri("default"));
                // The group filter takes the group's Id, the same value used as a membership link
                // in addContact.
                query.Group = g.Id;
                Feed<Contact> feed = contactRequest.Get<Contact>(query);

                foreach (Contact c in feed.Entries)
                {
                    if (!l.processContact(c)) return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.error("getAllContactInGroup 1 " + e.Message);
            }
            return false;
        }

        public bool getAllContactInGroup(GContactListener l, Group g, DateTime modifiedSince)
        {
            try
            {
                ContactsQuery query = new ContactsQuery(ContactsQuery.CreateContactsUri("default"));
                query.Group = g.Id;
                query.StartDate = modifiedSince;
                Feed<Contact> feed = contactRequest.Get<Contact>(query);

                foreach (Contact c in feed.Entries)
                {
                    if (!l.processContact(c)) return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.error("getAllContactInGroup " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the entry as the server stored it, carrying the identity the server assigned, or
        /// null after a logged failure.
        /// </summary>
        public Contact addContact(Contact newEntry)
        {
            try
            {
                Uri feedUri = new Uri(ContactsQuery.CreateContactsUri("default"));

                // Send the request and receive the response:
                Contact insertedEntry = contactRequest.Insert<Contact>(feedUri, newEntry);
                return insertedEntry;
            }
            catch (Exception e)
            {
                Log.error("addContact " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Failures here are not logged, so false is the only sign of them. The same holds for
        /// deleteContact.
        /// </summary>
        public bool updateContact(Contact c)
        {
            try
            {
                // update the entry online
                contactRequest.Update<Contact>(c);

                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool deleteContact(Contact c)
        {
            try
            {
                contactRequest.Delete<Contact>(c);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// The caller's entry is changed: it gains a GroupMembership that points at g. The HRef is
        /// set after Add, but on the same object, so the inserted entry still carries it.
        /// </summary>
        public Contact addContact(Contact newEntry, Group g)
        {
            try
            {
                Uri feedUri = new Uri(ContactsQuery.CreateContactsUri("default"));

                // Add Contacts To a Group
                GroupMembership grp = new GroupMembership();
                newEntry.GroupMembership.Add(grp);
                grp.HRef = g.Id;

                // The insert goes through the contacts feed fetched here, so this costs one extra
                // request before the insert itself.
                Feed<Contact> f = contactRequest.GetContacts();

                Contact insertedEntry = contactRequest.Insert<Contact>(f, newEntry);

                return insertedEntry;
            }
            catch (Exception e)
            {
                Log.error("addContact to group " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Posts a new group with the given title to the groups feed for this user and returns the
        /// server's copy, or null after a logged failure.
        /// </summary>
        public Group createGroup(String title)
        {
            try
            {
                Group group = new Group();
                group.Title = title;
                Uri uri = new Uri("https://www.google.com/m8/feeds/groups/" + user + "/full");

                Group updatedGroup = contactRequest.Insert<Group>(uri, group);

                return updatedGroup;
            }
            catch (Exception e)
            {
                Log.error("createGroup " + e.Message);
            }
            return null;
        }
    }
}
