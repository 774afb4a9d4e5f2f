// Stands in for Outlook's Folder interface, which extends the given MAPIFolder (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface Folder : MAPIFolder
	{
	}
}
