// Stands in for Outlook's PropertyAccessor interface (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface PropertyAccessor
	{
		object GetProperty(string SchemaName);

		string BinaryToString(object Value);
	}
}
