/*
 * Outlook busy states, from free (0) to out of office (3).
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlBusyStatus
	{
		olFree = 0,
		olTentative = 1,
		olBusy = 2,
		olOutOfOffice = 3
	}
}
