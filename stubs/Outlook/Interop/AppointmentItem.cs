// Stands in for Outlook's AppointmentItem interface: only the members LorraNo calls.
using System;

namespace Microsoft.Office.Interop.Outlook
{
	public interface AppointmentItem
	{
		bool AllDayEvent { get; set; }
		Attachments Attachments { get; }
		string Body { get; set; }
		OlBusyStatus BusyStatus { set; }
		string ConversationIndex { get; }
		string ConversationTopic { get; }
		DateTime CreationTime { get; }
		/// <summary>
		/// Minutes; setting it moves End.
		/// </summary>
		int Duration { set; }
		DateTime End { get; set; }
		string EntryID { get; }
		string GlobalAppointmentID { get; }
		OlImportance Importance { set; }
		bool IsRecurring { get; }
		string Location { get; set; }
		OlMeetingStatus MeetingStatus { set; }
		/// <summary>
		/// The organizer's display name.
		/// </summary>
		string Organizer { get; }
		Recipients Recipients { get; }
		int ReminderMinutesBeforeStart { get; set; }
		bool ReminderPlaySound { set; }
		bool ReminderSet { get; set; }
		/// <summary>
		/// Display names of the required attendees, separated by "; ".
		/// </summary>
		string RequiredAttendees { get; }
		OlSensitivity Sensitivity { get; }
		NameSpace Session { get; }
		DateTime Start { get; set; }
		string Subject { get; set; }

		void ClearRecurrencePattern();
		void Delete();
		void Display(object Modal);
		Conversation GetConversation();
		/// <summary>
		/// Makes a single appointment recurring, with a pattern starting at its Start.
		/// </summary>
		RecurrencePattern GetRecurrencePattern();
		void Save();
		void SaveAs(string Path);

		/// <summary>
		/// Raised with the property's name when Start, End, AllDayEvent or the attendees change.
		/// </summary>
		event ItemEvents_10_PropertyChangeEventHandler PropertyChange;
	}
}
