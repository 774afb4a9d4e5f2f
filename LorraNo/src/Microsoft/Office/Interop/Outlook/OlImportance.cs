/*
 * Outlook importance levels, with implicit values 0, 1 and 2.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlImportance
	{
		olImportanceLow,
		olImportanceNormal,
		olImportanceHigh
	}
}
