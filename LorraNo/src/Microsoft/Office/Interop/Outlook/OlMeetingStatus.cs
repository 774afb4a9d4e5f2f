/*
 * Outlook meeting status values; the numbers are not consecutive.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlMeetingStatus
	{
		olNonMeeting = 0,
		olMeeting = 1,
		olMeetingReceived = 3,
		olMeetingCanceled = 5,
		olMeetingReceivedAndCanceled = 7
	}
}
