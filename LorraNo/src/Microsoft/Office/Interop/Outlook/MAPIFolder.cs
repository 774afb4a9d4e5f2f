/*
 * COM import of an Outlook folder, exposing its default item type, subfolders, items, name and
 * GetTable.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	[Guid("00063006-0000-0000-C000-000000000046")]
	[ComImport]
	public interface MAPIFolder
	{
		OlItemType DefaultItemType
		{
			[DispId(12550)]
			get;
		}

		Folders Folders
		{
			[DispId(8451)][return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		Items Items
		{
			[DispId(12544)][return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		string Name
		{
			[DispId(12289)][return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(12289)][param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// Both arguments are optional object parameters marshalled as VARIANTs. TableContents
		/// takes an OlTableContents value, which chooses between user items and hidden items.
		/// </summary>
		[DispId(64285)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Table GetTable([In, Optional, MarshalAs(UnmanagedType.Struct)] object Filter, [In, Optional, MarshalAs(UnmanagedType.Struct)] object TableContents);

	}
}
