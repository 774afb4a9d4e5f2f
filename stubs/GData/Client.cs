// Stands in for Google's GData .NET client, namespace Google.GData.Client: Atom entries, feeds,
// queries, request settings and the captcha exception, as far as LorraNo calls them.
using System;
using System.Collections.Generic;
using Google.GData.Calendar;
using Newtonsoft.Json;

namespace Google.GData.Client
{
    public class AtomTextConstruct
    {
        public string Text { get; set; }
    }

    public class AtomContent
    {
        public string Content { get; set; }
    }

    public class AtomLink
    {
        internal string Rel;

        internal AtomLink(string rel, string href)
        {
            Rel = rel;
            HRef = href;
        }

        public string HRef { get; private set; }
    }

    public class AtomLinkCollection : List<AtomLink>
    {
        /// <summary>
        /// The service keeps no media type on its links, so only the relation is matched.
        /// </summary>
        public AtomLink FindService(string service, string type)
        {
            return Find(l => l.Rel == service);
        }
    }

    public class AtomEntry
    {
        internal CalendarService Service;

        public AtomEntry()
        {
            Title = new AtomTextConstruct();
            Content = new AtomContent();
            Links = new AtomLinkCollection();
        }

        public AtomTextConstruct Title { get; private set; }

        public AtomContent Content { get; private set; }

        [JsonIgnore]
        public AtomLinkCollection Links { get; private set; }

        /// <summary>
        /// Stores the changed entry with the service it was read from; returns the stored copy.
        /// </summary>
        public AtomEntry Update()
        {
            if (Service == null)
            {
                throw new InvalidOperationException("The entry was not read from the service");
            }
            return Service.update(this);
        }
    }

    public class AtomFeed
    {
        public AtomFeed()
        {
            Entries = new List<AtomEntry>();
        }

        public List<AtomEntry> Entries { get; private set; }
    }

    public class FeedQuery
    {
        public Uri Uri { get; set; }
    }

    public class Feed<T>
    {
        internal Feed(IEnumerable<T> entries)
        {
            Entries = entries;
        }

        public IEnumerable<T> Entries { get; private set; }
    }

    public class RequestSettings
    {
        internal string User;
        internal string Password;

        public RequestSettings(string applicationName, string user, string password)
        {
            User = user;
            Password = password;
        }

        /// <summary>
        /// Feeds always come back whole, in one page, so this changes nothing.
        /// </summary>
        public bool AutoPaging { get; set; }
    }

    /// <summary>
    /// The stand-in service never asks for a captcha; the type is here for the code's catch
    /// clauses.
    /// </summary>
    public class CaptchaRequiredException : Exception
    {
    }
}
