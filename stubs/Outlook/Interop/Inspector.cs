// Stands in for Outlook's Inspector interface (an item's window) (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface Inspector
	{
		void Display(object Modal);
	}
}
