// Stands in for Outlook's OlItemType enum (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlItemType
	{
		olMailItem,
		olAppointmentItem,
		olContactItem,
		olTaskItem
	}
}
