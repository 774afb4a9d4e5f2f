// Stands in for Outlook's Application interface (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface Application
	{
		NameSpace Session { get; }

		Inspectors Inspectors { get; }

		object CreateItem(OlItemType ItemType);

		Explorer ActiveExplorer();
	}
}
