// Stands in for Outlook's Items collection (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
	public interface Items : IEnumerable
	{
		int Count { get; }

		/// <summary>
		/// Indexed from 1.
		/// </summary>
		object this[object Index] { get; }

		object GetLast();

		/// <summary>
		/// Filter is a DASL ("@SQL=...") or keyword filter; returns the matching items.
		/// </summary>
		Items Restrict(string Filter);
	}
}
