/*
 * COM import of the items selected in an Outlook explorer. It can be counted and enumerated with
 * foreach, and the indexer at DispId 0 returns each item as an IDispatch object.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    
	[Guid("00063087-0000-0000-C000-000000000046")]
	[ComImport]
	public interface Selection : IEnumerable
	{
		int Count
		{
			[DispId(80)]
			get;
		}

		object this[[In, MarshalAs(UnmanagedType.Struct)] object Index]
		{
			[DispId(0)][return: MarshalAs(UnmanagedType.IDispatch)]
			get;
		}
	}
}
