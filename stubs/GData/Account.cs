// Part of the stand-in for Google's calendar and contacts service: each account is one JSON file
// <email>.json in the folder named by GOOGLE_STANDIN_DIR (default LocalApplicationData/
// GoogleStandIn), holding its password, events, sharing rules, contacts and groups.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Authentication;
using Google.Contacts;
using Google.GData.Calendar;
using Newtonsoft.Json;

namespace Google.GData.Client
{
    internal class StandInAccount
    {
        private static readonly JsonSerializerSettings SETTINGS = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Local,
            NullValueHandling = NullValueHandling.Ignore
        };

        public string Password;
        public List<EventEntry> Events = new List<EventEntry>();
        /// <summary>
        /// Role value by the shared-with email.
        /// </summary>
        public Dictionary<string, string> Acl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<Contact> Contacts = new List<Contact>();
        public List<Group> Groups = new List<Group>();
        private string path;

        /// <summary>
        /// Throws when the file is missing. Events, contacts and groups seeded by hand without an
        /// id get one here, saved at once so that every reader sees the same.
        /// </summary>
        internal static StandInAccount load(string email)
        {
            string folder = Environment.GetEnvironmentVariable("GOOGLE_STANDIN_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoogleStandIn");
            }
            string path = Path.Combine(folder, email.ToLowerInvariant() + ".json");
            StandInAccount account = JsonConvert.DeserializeObject<StandInAccount>(File.ReadAllText(path), SETTINGS);
            account.path = path;
            bool named = false;
            foreach (EventEntry entry in account.Events)
            {
                if (entry.Uid == null)
                {
                    entry.Uid = new EventEntry.UidValue { Value = newId(ref named) };
                }
                Occurrences.normalize(entry);
            }
            foreach (Contact contact in account.Contacts)
            {
                contact.Id = contact.Id ?? newId(ref named);
            }
            foreach (Group group in account.Groups)
            {
                group.Id = group.Id ?? newId(ref named);
            }
            if (named)
            {
                account.save();
            }
            return account;
        }

        internal static StandInAccount signIn(string email, string password)
        {
            StandInAccount account = null;
            try
            {
                account = load(email);
            }
            catch (FileNotFoundException)
            {
            }
            if (account == null || account.Password != password)
            {
                throw new AuthenticationException("Invalid credentials for " + email);
            }
            return account;
        }

        internal void save()
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented, SETTINGS));
        }

        internal static T copy<T>(T entry)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(entry, SETTINGS), SETTINGS);
        }

        internal static string newId(ref bool named)
        {
            named = true;
            return Guid.NewGuid().ToString("N");
        }
    }
}
