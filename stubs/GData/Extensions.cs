// Stands in for Google's GData .NET client, namespace Google.GData.Extensions: the element types
// of events (when, where, who, recurrence, reminder, extended property) and of contacts.
using System;

namespace Google.GData.Extensions
{
    public class When
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public bool AllDay { get; set; }
    }

    public class Where
    {
        public string ValueString { get; set; }
    }

    public class Recurrence
    {
        /// <summary>
        /// iCalendar text: DTSTART and DTEND lines, then an RRULE line.
        /// </summary>
        public string Value { get; set; }
    }

    public class ExtendedProperty
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class Reminder
    {
        public enum ReminderMethod
        {
            sms
        }

        public int Minutes { get; set; }

        public ReminderMethod Method { get; set; }
    }

    public class Who
    {
        public class AttendeeType
        {
            public string Value { get; set; }
        }

        public class AttendeeStatus
        {
            public string Value { get; set; }
        }

        public string ValueString { get; set; }

        public string Email { get; set; }

        public string Rel { get; set; }

        public AttendeeType Attendee_Type { get; set; }

        public AttendeeStatus Attendee_Status { get; set; }
    }

    public class Name
    {
        public string FullName { get; set; }

        public string GivenName { get; set; }

        public string FamilyName { get; set; }
    }

    public class EMail
    {
        public EMail(string address)
        {
            Address = address;
        }

        public string Address { get; set; }

        public bool Primary { get; set; }

        public string Rel { get; set; }
    }

    public class PhoneNumber
    {
        public PhoneNumber(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public bool Primary { get; set; }

        public string Rel { get; set; }
    }

    public class StructuredPostalAddress
    {
        public string Street { get; set; }

        public string City { get; set; }

        public string Region { get; set; }

        public string Postcode { get; set; }

        public string Country { get; set; }

        public bool Primary { get; set; }

        public string Rel { get; set; }
    }

    public static class ContactsRelationships
    {
        public const string IsHome = "home";
        public const string IsWork = "work";
        public const string IsMobile = "mobile";
        public const string IsMain = "main";
    }
}

namespace Google.GData.Extensions.MediaRss
{
    /// <summary>
    /// EventConverter imports this namespace without using anything from it; a namespace only
    /// exists in an assembly through a type.
    /// </summary>
    internal class Unused
    {
    }
}
