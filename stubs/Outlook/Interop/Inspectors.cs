// Stands in for Outlook's Inspectors collection (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface Inspectors
	{
		Inspector Add(object Item);
	}
}
