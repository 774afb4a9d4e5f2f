// Stands in for Outlook's ExchangeDistributionList interface (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface ExchangeDistributionList
	{
		AddressEntries GetExchangeDistributionListMembers();
	}
}
