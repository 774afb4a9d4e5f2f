/*
 * Requests sent to the local server. Each subclass fixes the type string that
 * LorraNoClient.sendRequest sends. The data field starts as an empty JSON array, which
 * ResolveGmailReq fills with email strings.
 */
using Newtonsoft.Json.Linq;

namespace LorraNo.InboxData
{
    public class Request
    {
        public string type;
        public JArray data = new JArray();

        public Request(string type)
        {
            this.type = type;
        }
    }

    public class UninstallReq : Request
    {
        public UninstallReq() : base("uninstall")
        {
        }
    }

    public class ResolveGmailReq : Request
    {
        public ResolveGmailReq() : base("resolve_gmail")
        {
        }

        public void addEmail(string email)
        {
            this.data.Add(email);
        }
    }
}
