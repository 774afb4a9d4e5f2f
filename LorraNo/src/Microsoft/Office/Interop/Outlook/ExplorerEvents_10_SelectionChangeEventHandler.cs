/*
 * Parameterless handler type for an Outlook explorer's SelectionChange event.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
}
