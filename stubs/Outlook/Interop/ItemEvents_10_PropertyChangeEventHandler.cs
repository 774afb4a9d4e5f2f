// Stands in for Outlook's item PropertyChange event delegate (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// Name is the changed property, e.g. "Start", "End", "AllDayEvent" or "RequiredAttendees".
	/// </summary>
	public delegate void ItemEvents_10_PropertyChangeEventHandler(string Name);
}
