/*
 * COM import of an Outlook recipient, with its address, name, type and AddressEntry. Resolve
 * returns whether the recipient was matched to an address entry.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	[Guid("00063045-0000-0000-C000-000000000046")]
	[ComImport]
	public interface Recipient
	{
		string Address
		{
			[DispId(12291)][return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		AddressEntry AddressEntry
		{
			[DispId(121)][return: MarshalAs(UnmanagedType.Interface)]
			get;
			[DispId(121)][param: In, MarshalAs(UnmanagedType.Interface)]
			set;
		}

		string Name
		{
			[DispId(12289)][return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		int Type
		{
			[DispId(3093)]
			get;
			[DispId(3093)][param: In]
			set;
		}

		/// <summary>
		/// Returns the recipient's free/busy data as a string, one character per MinPerChar
		/// minutes, starting at Start. CompleteFormat is optional.
		/// </summary>
		[DispId(111)][return: MarshalAs(UnmanagedType.BStr)]
		string FreeBusy([In] DateTime Start, [In] int MinPerChar, [In, Optional, MarshalAs(UnmanagedType.Struct)] object CompleteFormat);

		[DispId(113)]
		bool Resolve();

	}
}
