/*
 * Choice of user items (0) or hidden items (1) for a folder table.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlTableContents
	{
		olUserItems,
		olHiddenItems
	}
}
