using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BriviBex.Stubs;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// Ports, the database and the agent's singletons are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BriviBex.Tests.StartupFirstAgentLast", "BriviBex.Tests")]

namespace BriviBex.Tests
{
    // J2 runs the built exe first, before the in-process agent binds the detection port (UDP 3289);
    // the in-process agent's collection runs last, as its threads outlive it.
    public class StartupFirstAgentLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => c.DisplayName == "Startup" ? 0 : c.DisplayName == "Agent" ? 2 : 1).ThenBy(c => c.DisplayName);
        }
    }

    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<Agent>
    {
    }

    public class Reply
    {
        public int Status;
        public string Body;

        public JObject Json
        {
            get { return JObject.Parse(Body); }
        }
    }

    /// <summary>
    /// The agent in-process as MainClass joins it (configuration, database, web server on 8443 and
    /// 8043, PIC server connector, printer processing), with the PIC server stand-in on 8143 and
    /// printer stand-ins on 127.0.0.11 upwards.
    /// </summary>
    public class Agent : IDisposable
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "brivibex-tests-" + Guid.NewGuid().ToString("N"));
        public readonly PicServerStandIn Pics;
        public readonly PrinterStandIn[] Standard;     // one of each model, plus a second TM-T88VI for the firmware update
        readonly List<PrinterStandIn> m_Running = new List<PrinterStandIn>();
        readonly WebServer m_WebServer;

        public Agent()
        {
            EnterFolder();
            ThreadPool.SetMinThreads(100, 100);
            Configuration config = Configuration.Instance;
            config.SendStatusPeriod = 2;
            config.GetStatusFromPrintersPeriod = 1;
            config.DiscoverPrintersAtStart = false;
            config.WriteConfiguration();

            Pics = new PicServerStandIn(8143, config.AuthenticationUserName, config.AuthenticationPassword, Path.Combine(Folder, "files"));
            Pics.Start();
            Standard = new[]
            {
                StartPrinter(new PrinterStandIn("127.0.0.11", "TM-T88VI")),
                StartPrinter(new PrinterStandIn("127.0.0.12", "TM-T88V-i")),
                StartPrinter(new PrinterStandIn("127.0.0.13", "TM-T88VI-iHub")),
                StartPrinter(new PrinterStandIn("127.0.0.14", "UB-E03")),
                StartPrinter(new PrinterStandIn("127.0.0.15", "UB-E04")),
                StartPrinter(new PrinterStandIn("127.0.0.16", "TM-T88VI"))
            };

            Database db = Database.Instance;
            m_WebServer = new WebServer();
            Thread web = new Thread(() => m_WebServer.Start());
            web.IsBackground = true;
            web.Start();
            PICServer server = PICServer.Instance;
            NonIntelligentPrinterProcessing.Instance.Start();
            WaitUntil(() => Send("HEAD", "/").Status == 200, 30, "the management port");
            Subscribe("Completion", "/completion");
        }

        public void Dispose()
        {
            m_WebServer.Stop();
            NonIntelligentPrinterProcessing.Instance.Stop();
            foreach (PrinterStandIn p in m_Running)
            {
                p.Stop();
            }
            Pics.Stop();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
                // the agent's threads may still write its log
            }
        }

        /// <summary>The agent's working folder: configuration, log and downloaded files.</summary>
        public static void EnterFolder()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "files"));
            Directory.SetCurrentDirectory(Folder);
        }

        public PrinterStandIn StartPrinter(PrinterStandIn printer)
        {
            printer.Start();
            m_Running.Add(printer);
            return printer;
        }

        // ---------- the agent's state ----------

        /// <summary>Stores the standard printers with SetPrinters unless they are stored already.</summary>
        public void UseStandardPrinters()
        {
            Database db = Database.Instance;
            if (Standard.All(p => db.GetPrinter(p.SerialNumber) != null && db.GetPrinter(p.SerialNumber).GeneralInfo.IPAddress == p.IP))
            {
                return;
            }
            int mark = Mark();
            string list = string.Join(",", Standard.Select(p => PrinterEntry(p.IP, "")));
            Assert.Equal(200, Send("PUT", "/api/v1/agent", "{\"SetPrinters\":[" + list + "]}").Status);
            WaitEvent(mark, "/completion", "SetPrintersComplete", "", 90);
        }

        public static string PrinterEntry(string ip, string friendlyName)
        {
            return "{\"IPAddress\":\"" + ip + "\",\"PrinterID\":\"\",\"SerialNumber\":\"\",\"FriendlyName\":\"" + friendlyName + "\",\"PrinterModel\":\"\",\"UIBModel\":\"\"}";
        }

        /// <summary>Waits until the monitor has reported a new status of the printer.</summary>
        public static Printer WaitForPoll(PrinterStandIn printer)
        {
            Printer stored = Database.Instance.GetPrinter(printer.SerialNumber);
            PrinterStatus before = stored.PrinterStatus;
            WaitUntil(() => stored.PrinterStatus != before, 60, "a status poll of " + printer.IP);
            return stored;
        }

        /// <summary>Subscribes the PIC server stand-in's path to an event type; returns the SubscriberUUID.</summary>
        public string Subscribe(string eventType, string path, string token = "tok")
        {
            string body = "{\"Subscribe\":{\"EventType\":\"" + eventType + "\",\"CallbackURL\":\"https://localhost:8143" + path + "\",\"AccessToken\":\"" + token + "\"}}";
            // The agent answers an empty body when the subscriber list is busy: ask again.
            Reply reply = null;
            WaitUntil(() => (reply = Send("POST", "/api/v1/agent", body)).Body != "", 10, "a subscription");
            Assert.True((bool)reply.Json["Success"]["Completed"]);
            return (string)reply.Json["Success"]["Description"];
        }

        /// <summary>Reads a printer stand-in's state under its lock.</summary>
        public static T Read<T>(PrinterStandIn printer, Func<PrinterStandIn, T> read)
        {
            lock (printer)
            {
                return read(printer);
            }
        }

        // ---------- what the PIC server stand-in received ----------

        public int Mark()
        {
            return Pics.GetReceived().Count;
        }

        /// <summary>The first item received after mark that matches, waiting up to seconds.</summary>
        public PicServerStandIn.Received WaitReceived(int mark, Func<PicServerStandIn.Received, bool> match, int seconds, string what = "a PIC server request")
        {
            PicServerStandIn.Received found = null;
            WaitUntil(() => (found = Pics.GetReceived().Skip(mark).FirstOrDefault(match)) != null, seconds, what);
            return found;
        }

        /// <summary>The event of the type for the serial number posted to path after mark: an Alert on the /alert... paths, else a Completion.</summary>
        public JToken WaitEvent(int mark, string path, string eventType, string serial, int seconds)
        {
            string kind = path.StartsWith("/alert") ? "Alert" : "Completion";
            Func<PicServerStandIn.Received, JToken> e = r => r.Path == path ? TryJson(r.Body)?[kind] : null;
            return e(WaitReceived(mark, r => e(r) != null && (string)e(r)["EventType"] == eventType && (string)e(r)["SerialNumber"] == serial, seconds, eventType + " " + serial));
        }

        /// <summary>A printer registration for the serial number (and IP address, when given).</summary>
        public static Func<PicServerStandIn.Received, bool> Registration(string serial, string ip = null)
        {
            return r =>
            {
                JToken e = TryJson(r.Body)?["PrinterRegistration"];
                return r.Path == "/" && e != null && (string)e["SerialNumber"] == serial && (ip == null || (string)e["IPAddress"] == ip);
            };
        }

        // ---------- helpers ----------

        /// <summary>An HTTPS request to the agent with Basic credentials "user:password" (null: none).</summary>
        public static Reply Send(string method, string path, string body = null, string credentials = "mivolix:mivolix", int port = 8043)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://localhost:" + port + path);
            request.Method = method;
            request.Timeout = 90000;
            request.ReadWriteTimeout = 90000;
            request.KeepAlive = false;
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            if (credentials != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            }
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return Read(response);
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                using (HttpWebResponse response = (HttpWebResponse)e.Response)
                {
                    return Read(response);
                }
            }
        }

        static Reply Read(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return new Reply { Status = (int)response.StatusCode, Body = reader.ReadToEnd() };
            }
        }

        public static JObject TryJson(string text)
        {
            try
            {
                return JObject.Parse(text);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void WaitUntil(Func<bool> condition, int seconds, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new XunitException("Timed out after " + seconds + " s waiting for " + what);
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>One SQL statement on the agent's database; returns the first column of the first row.</summary>
        public static object Sql(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(Configuration.Instance.DatabaseConnectString))
            {
                connection.Open();
                using (MySqlCommand command = new MySqlCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    }
                    return command.ExecuteScalar();
                }
            }
        }
    }
}
