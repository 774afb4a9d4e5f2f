/*
 * COM import declaration of Outlook's address entry interface. The GUID identifies the interface,
 * and each DispId names the member called through COM. Strings cross as BSTRs. Name and Address
 * use DispIds 12289 and 12291, the same ids as the matching members on Recipient and MAPIFolder.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{

	[Guid("0006304B-0000-0000-C000-000000000046")]
	[ComImport]
	public interface AddressEntry
	{
		string Address
		{
			[DispId(12291)][return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(12291)][param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		string Name
		{
			[DispId(12289)][return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(12289)][param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		string Type
		{
			[DispId(12290)][return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(12290)][param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(64241)][return: MarshalAs(UnmanagedType.Interface)]
		ExchangeUser GetExchangeUser();

		OlAddressEntryUserType AddressEntryUserType
		{
			[DispId(64242)]
			get;
		}

		[DispId(64239)][return: MarshalAs(UnmanagedType.Interface)]
		ExchangeDistributionList GetExchangeDistributionList();

		PropertyAccessor PropertyAccessor
		{
			[DispId(64253)][return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
}
