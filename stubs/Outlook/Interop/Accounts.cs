// Stands in for Outlook's Accounts collection (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
	public interface Accounts : IEnumerable
	{
	}
}
