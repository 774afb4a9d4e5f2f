using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// Implicit 0 and 1 by order; inserting a member would shift olHiddenItems.
	/// </summary>
	[TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.OlTableContents")]
	public enum OlTableContents
	{
		olUserItems,
		olHiddenItems
	}
}
