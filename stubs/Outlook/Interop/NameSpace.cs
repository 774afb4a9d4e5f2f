// Stands in for Outlook's NameSpace interface (the MAPI session) (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface NameSpace
	{
		Application Application { get; }

		Accounts Accounts { get; }

		Recipient CurrentUser { get; }

		Folders Folders { get; }

		bool Offline { get; }

		Recipient CreateRecipient(string RecipientName);

		AddressEntry GetAddressEntryFromID(string ID);

		MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);

		AddressList GetGlobalAddressList();

		object GetItemFromID(string EntryIDItem);

		object OpenSharedItem(string Path);
	}
}
