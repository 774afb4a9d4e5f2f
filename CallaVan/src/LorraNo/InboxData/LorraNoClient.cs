using System;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using LorraNo.Helpers;

namespace LorraNo.InboxData
{
    public class LorraNoClient
    {
        /// <summary>
        /// Posts {type, token, data} as JSON to the local server; the answer as a JObject, null when
        /// the server can't be reached.
        /// </summary>
        public static JObject sendRequest(Request req)
        {
            JObject body = new JObject(new JProperty("type", req.type),
                new JProperty("token", Settings.httpToken()), new JProperty("data", req.data));
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Encoding = Encoding.UTF8;
                    return JObject.Parse(wc.UploadString(Settings.httpRoot() + "request", body.ToString()));
                }
            }
            catch (Exception e)
            {
                Log.error("sendRequest " + req.type + ":" + e.Message);
            }
            return null;
        }
    }
}
