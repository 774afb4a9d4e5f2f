using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// The numbers must stay as declared, since they cross the COM boundary.
	/// </summary>
	[TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.OlSensitivity")]
	public enum OlSensitivity
	{
		olNormal = 0,
		olPersonal = 1,
		olPrivate = 2,
		olConfidential = 3
	}
}
