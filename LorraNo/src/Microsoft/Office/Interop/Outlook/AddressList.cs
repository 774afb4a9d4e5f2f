/*
 * COM import of Outlook's address list, exposing only its AddressEntries collection through DispId
 * 256.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	[Guid("00063049-0000-0000-C000-000000000046")]
	[ComImport]
	public interface AddressList
	{
		AddressEntries AddressEntries
		{
			[DispId(256)][return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

	}
}
