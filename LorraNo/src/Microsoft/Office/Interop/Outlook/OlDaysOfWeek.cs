/*
 * Single-bit day flags that combine with OR; for example, Monday plus Wednesday is 2 | 8 = 10.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlDaysOfWeek
	{
		olSunday = 1,
		olMonday = 2,
		olTuesday = 4,
		olWednesday = 8,
		olThursday = 16,
		olFriday = 32,
		olSaturday = 64
	}
}
