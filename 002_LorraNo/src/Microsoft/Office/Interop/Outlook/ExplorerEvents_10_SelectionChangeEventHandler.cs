using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>
	/// The type library id and full name make this delegate match Outlook's own event type.
	/// </summary>
	[TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.ExplorerEvents_10_SelectionChangeEventHandler")]
	public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
}
