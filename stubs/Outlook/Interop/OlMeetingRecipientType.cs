// Stands in for Outlook's OlMeetingRecipientType enum (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// Stored in Recipient.Type; EventConverter reads 0 and 1 as required and 2 as optional.
	/// </summary>
	public enum OlMeetingRecipientType
	{
		olOrganizer = 0,
		olRequired = 1,
		olOptional = 2
	}
}
