// Stands in for the product's local indexer server (LorraNoServer.exe), which is not in the repo.
// Written from its callers: Settings.readServerInfo (.port), LorraNoClient.sendRequest (register,
// resolve_gmail, uninstall), Utils.shutdownServer (shutdown file), the task pane's pages and
// BrowserCmdSender (page title and script functions).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorraNo.Helpers;

namespace LorraNo.Server
{
    public class Program
    {
        private const string PAGE =
            "<!DOCTYPE html>\n<html>\n<head>\n<title>LorraNo</title>\n<script>\n" +
            "function show(name, args) {\n" +
            "    var p = document.createElement('pre');\n" +
            "    p.appendChild(document.createTextNode(name + ': ' + Array.prototype.join.call(args, ' | ')));\n" +
            "    document.body.appendChild(p);\n" +
            "    return 'OK';\n" +
            "}\n" +
            "function setCurrentEventDatetime(start, end) { return show('setCurrentEventDatetime', arguments); }\n" +
            "function updateCurrentEventAttendees(attendees) { return show('updateCurrentEventAttendees', arguments); }\n" +
            "function setCurrentSelectedMailInfo(info) { return show('setCurrentSelectedMailInfo', arguments); }\n" +
            "</script>\n</head>\n<body>\n</body>\n</html>\n";

        private static string token;
        private static string registrationsFile;
        private static volatile bool uninstalled;

        public static void Main(string[] args)
        {
            string dataDir = Utils.userDataPath();
            string portFile = dataDir + "\\.port";
            string shutdownFile = dataDir + "\\shutdown";
            registrationsFile = dataDir + "\\registrations.json";

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();

            token = Guid.NewGuid().ToString("N");
            string portText = port + "\n" + token;
            File.WriteAllText(portFile, portText);

            Thread worker = new Thread(() => listen(listener));
            worker.IsBackground = true;
            worker.Start();

            while (!uninstalled && !File.Exists(shutdownFile))
            {
                Thread.Sleep(500);
            }

            // A newer server may have written its own .port meanwhile; only ours is removed.
            if (portText.Equals(Utils.readTextFromFile(portFile)))
            {
                File.Delete(portFile);
            }
            listener.Close();
        }

        private static void listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                serve(ctx);
            }
        }

        private static void serve(HttpListenerContext ctx)
        {
            int status = 200;
            string contentType = "application/json";
            string text = "";
            bool uninstall = false;
            string path = ctx.Request.Url.AbsolutePath;
            try
            {
                if (path == "/request")
                {
                    string body;
                    using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    JObject req = JObject.Parse(body);
                    string type = (string)req["type"];
                    if (!token.Equals((string)req["token"]))
                    {
                        status = 403;
                    }
                    else if (type == "register")
                    {
                        text = register((JArray)req["data"]);
                    }
                    else if (type == "resolve_gmail")
                    {
                        text = resolveGmail((JArray)req["data"]);
                    }
                    else if (type == "uninstall")
                    {
                        text = "{\"data\": []}";
                        uninstall = true;
                    }
                    else
                    {
                        status = 400;
                    }
                }
                else if (path == "/LorraNo.html" || path == "/Schedule.html")
                {
                    contentType = "text/html; charset=utf-8";
                    text = PAGE;
                }
                else
                {
                    status = 404;
                }
            }
            catch (Exception)
            {
                status = 400;
                text = "";
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = contentType;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
            }
            if (uninstall)
            {
                uninstalled = true;
            }
        }

        private static JObject readRegistrations()
        {
            string text = Utils.readTextFromFile(registrationsFile);
            return text == null ? new JObject() : JObject.Parse(text);
        }

        /// <summary>Each {email, gmail, fname, lname} replaces the one stored under its email.</summary>
        private static string register(JArray items)
        {
            JObject regs = readRegistrations();
            foreach (JObject item in items)
            {
                string email = (string)item["email"];
                if (!String.IsNullOrEmpty(email))
                {
                    regs[email.ToLowerInvariant()] = item;
                }
            }
            File.WriteAllText(registrationsFile, regs.ToString(Formatting.Indented));
            return "{\"data\": []}";
        }

        /// <summary>{email, gmail} for each asked email registered with a gmail address.</summary>
        private static string resolveGmail(JArray emails)
        {
            JObject regs = readRegistrations();
            JArray found = new JArray();
            foreach (JToken e in emails)
            {
                string email = (string)e;
                JObject reg = email == null ? null : regs[email.ToLowerInvariant()] as JObject;
                string gmail = reg == null ? null : (string)reg["gmail"];
                if (!String.IsNullOrEmpty(gmail))
                {
                    found.Add(new JObject(new JProperty("email", email), new JProperty("gmail", gmail)));
                }
            }
            return new JObject(new JProperty("data", found)).ToString();
        }
    }
}
