// Stands in for Outlook's Row interface (a Table row; LorraNo reads none of its members) (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface Row
	{
	}
}
