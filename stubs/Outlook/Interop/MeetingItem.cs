// Stands in for Outlook's MeetingItem interface (a meeting request in a mail folder): only the members LorraNo calls.
using System;

namespace Microsoft.Office.Interop.Outlook
{
	public interface MeetingItem
	{
		Application Application { get; }
		Attachments Attachments { get; }
		string Body { get; }
		string ConversationIndex { get; }
		string ConversationTopic { get; }
		string EntryID { get; }
		PropertyAccessor PropertyAccessor { get; }
		DateTime ReceivedTime { get; }
		Recipients Recipients { get; }
		string SenderEmailAddress { get; }
		string SenderEmailType { get; }
		string SenderName { get; }
		string Subject { get; }

		void Delete();
		void Display(object Modal);
		Conversation GetConversation();
		void SaveAs(string Path);
	}
}
