// Stands in for Outlook's Table interface (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface Table
	{
		bool EndOfTable { get; }

		Row GetNextRow();
	}
}
