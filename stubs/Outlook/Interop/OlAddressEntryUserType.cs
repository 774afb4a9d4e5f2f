// Stands in for Outlook's OlAddressEntryUserType enum (olSmtpAddressEntry is what the stand-in gives for entries outside Exchange) (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlAddressEntryUserType
	{
		olExchangeUserAddressEntry,
		olExchangeDistributionListAddressEntry,
		olExchangeRemoteUserAddressEntry,
		olSmtpAddressEntry
	}
}
