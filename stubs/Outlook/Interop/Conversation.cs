// Stands in for Outlook's Conversation interface (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface Conversation
	{
		string ConversationID { get; }
	}
}
