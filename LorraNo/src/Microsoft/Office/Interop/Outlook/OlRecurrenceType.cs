/*
 * Outlook recurrence kinds; value 4 is not defined in this enum.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlRecurrenceType
	{
		olRecursDaily = 0,
		olRecursWeekly = 1,
		olRecursMonthly = 2,
		olRecursMonthNth = 3,
		olRecursYearly = 5,
		olRecursYearNth = 6
	}
}
