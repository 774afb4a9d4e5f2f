/*
 * Builds a register request in which each addEmailPair call adds one JSON object to the inherited
 * data, always holding email and holding gmail, fname or lname only when non-null and non-empty,
 * e.g. email a with lname b gives {"email":"a","lname":"b"}.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorraNo.Helpers;


namespace LorraNo.InboxData
{
    public class RegisterReq : Request
    {
        public RegisterReq() : base("register")
        {
        }
        public void addEmailPair(string email, string gmail, string fname, string lname)
        {
            JObject obj = new JObject(new JProperty("email", email));
            if (gmail != null && gmail.Length > 0)
            {
                obj.Add(new JProperty("gmail", gmail));

            }
            if (fname != null && fname.Length > 0)
            {
                obj.Add(new JProperty("fname", fname));

            }
            if (lname != null && lname.Length > 0)
            {
                obj.Add(new JProperty("lname", lname));

            }
            this.data.Add(obj);
        }
    }
}
