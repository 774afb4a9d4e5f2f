// Stands in for Outlook's Explorer interface (the main window) (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface Explorer
	{
		Selection Selection { get; }

		event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
	}
}
