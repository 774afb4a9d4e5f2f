using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using LorraNo.Helpers;
using LorraNo.InboxData;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorraNo.Tests
{
    [Collection("host")]
    public class ServerTests
    {
        static Process startServer()
        {
            Utils.removeShutdownFile();
            Process server = Process.Start(new ProcessStartInfo("mono", "\"" + StarterTests.Bin + "LorraNoServer.exe\"") { UseShellExecute = false });
            Assert.NotNull(Settings.readServerInfo());
            return server;
        }

        [Fact]
        public void RegisteredEmailsResolveToTheirGmail()
        {
            Process server = startServer();
            try
            {
                RegisterReq register = new RegisterReq();
                register.addEmailPair("kim@corp.example", "kim@gmail.example", "Kim", "Ode");
                Assert.Equal(0, ((JArray)LorraNoClient.sendRequest(register)["data"]).Count);

                ResolveGmailReq resolve = new ResolveGmailReq();
                resolve.addEmail("kim@corp.example");
                resolve.addEmail("nobody@corp.example");
                JArray data = (JArray)LorraNoClient.sendRequest(resolve)["data"];
                Assert.Single(data);
                Assert.Equal("kim@corp.example", (string)data[0]["email"]);
                Assert.Equal("kim@gmail.example", (string)data[0]["gmail"]);
            }
            finally
            {
                Utils.shutdownServer();
                Assert.True(server.WaitForExit(10000));
            }
        }

        [Fact]
        public void WrongTokenIsRefusedAndUninstallStopsTheServer()
        {
            Process server = startServer();
            using (WebClient wc = new WebClient())
            {
                WebException refused = Assert.Throws<WebException>(() => wc.UploadString(Settings.httpRoot() + "request", "{\"type\":\"register\",\"token\":\"wrong\",\"data\":[]}"));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
            }
            Assert.NotNull(LorraNoClient.sendRequest(new UninstallReq()));
            Assert.True(server.WaitForExit(10000));
        }
    }
}
