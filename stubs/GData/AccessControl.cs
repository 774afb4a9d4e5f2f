// Stands in for Google's GData .NET client, namespace Google.GData.AccessControl: a calendar's
// sharing rules (scope and role) and the query for them.
using System;
using Google.GData.Client;

namespace Google.GData.AccessControl
{
    public class AclScope
    {
        public string Type { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// Roles are compared by Value; "none" grants nothing, the others all let the scope see the
    /// calendar's busy times.
    /// </summary>
    public class AclRole
    {
        public static readonly AclRole ACL_NONE = new AclRole("none");
        public static readonly AclRole ACL_CALENDAR_FREEBUSY = new AclRole("freebusy");
        public static readonly AclRole ACL_CALENDAR_READ = new AclRole("read");
        public static readonly AclRole ACL_CALENDAR_EDITOR = new AclRole("editor");

        internal AclRole(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public class AclEntry : AtomEntry
    {
        public AclScope Scope { get; set; }

        public AclRole Role { get; set; }
    }

    public class AclQuery : FeedQuery
    {
        public AclQuery(string uri)
        {
            Uri = new Uri(uri);
        }
    }
}
