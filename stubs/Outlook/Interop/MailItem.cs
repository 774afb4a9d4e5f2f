// Stands in for Outlook's MailItem interface (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.
using System;

namespace Microsoft.Office.Interop.Outlook
{
	public interface MailItem
	{
		Application Application { get; }
		Attachments Attachments { get; }
		string Body { get; set; }
		/// <summary>
		/// Display names of the CC recipients, separated by "; ".
		/// </summary>
		string CC { get; }
		string ConversationIndex { get; }
		string ConversationTopic { get; }
		string EntryID { get; }
		OlImportance Importance { set; }
		PropertyAccessor PropertyAccessor { get; }
		DateTime ReceivedTime { get; }
		Recipients Recipients { get; }
		/// <summary>
		/// "SMTP" or "EX"; for "EX" the SMTP address is found through PropertyAccessor.
		/// </summary>
		string SenderEmailAddress { get; }
		string SenderEmailType { get; }
		string SenderName { get; }
		string SentOnBehalfOfName { get; }
		string Subject { get; set; }

		void Delete();
		void Display(object Modal);
		Conversation GetConversation();
		void SaveAs(string Path);
		void Send();
	}
}
