// Stands in for Outlook's OlMailRecipientType enum (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// Stored in Recipient.Type, like OlMeetingRecipientType.
	/// </summary>
	public enum OlMailRecipientType
	{
		olTo = 1,
		olCC = 2
	}
}
