// Stands in for Outlook's Account interface (Microsoft.Office.Interop.Outlook): only the members LorraNo calls.

namespace Microsoft.Office.Interop.Outlook
{
	public interface Account
	{
		string SmtpAddress { get; }
		string UserName { get; }
	}
}
