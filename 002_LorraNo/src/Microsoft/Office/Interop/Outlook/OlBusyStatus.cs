using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// Values are fixed by Outlook and cross COM, so they must not change.
	/// </summary>
	[TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.OlBusyStatus")]
	public enum OlBusyStatus
	{
		olFree = 0,
		olTentative = 1,
		olBusy = 2,
		olOutOfOffice = 3
	}
}
