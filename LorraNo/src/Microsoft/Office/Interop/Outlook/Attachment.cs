/*
 * COM import of an Outlook attachment: FileName reads its file name, and SaveAsFile writes its
 * contents to the given path.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    
	[Guid("00063007-0000-0000-C000-000000000046")]
	[ComImport]
	public interface Attachment
	{
		string FileName
		{
			[DispId(14084)][return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[DispId(104)]
		void SaveAsFile([In, MarshalAs(UnmanagedType.BStr)] string Path);
	}
}
