// Stands in for Outlook's ExchangeUser interface (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface ExchangeUser
	{
		string PrimarySmtpAddress { get; }
	}
}
