using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// Implicit values 0, 1 and 2 follow declaration order, so the members must not be reordered.
	/// </summary>
	[TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.OlImportance")]
	public enum OlImportance
	{
		olImportanceLow,
		olImportanceNormal,
		olImportanceHigh
	}
}
