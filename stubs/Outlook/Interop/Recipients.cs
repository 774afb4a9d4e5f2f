// Stands in for Outlook's Recipients collection (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
	public interface Recipients : IEnumerable
	{
		int Count { get; }

		/// <summary>
		/// Indexed from 1.
		/// </summary>
		Recipient this[object Index] { get; }

		Recipient Add(string Name);

		void Remove(int Index);

		bool ResolveAll();
	}
}
