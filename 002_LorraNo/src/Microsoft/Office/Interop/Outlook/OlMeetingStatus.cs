using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// Values skip 2, 4 and 6; keep the explicit numbers rather than relying on order.
	/// </summary>
	[TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.OlMeetingStatus")]
	public enum OlMeetingStatus
	{
		olNonMeeting = 0,
		olMeeting = 1,
		olMeetingReceived = 3,
		olMeetingCanceled = 5,
		olMeetingReceivedAndCanceled = 7
	}
}
