using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BriviBex.Stubs;
using Mivolix.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BriviBex.Tests
{
    // J8 and J10: PUT and POST on /api/v1/agent.
    [Collection("Agent")]
    public class AgentCommandTests
    {
        /// <summary>
        /// xunit passes in the collection fixture, so the agent, its subscriptions and its stored
        /// printers are shared with every other test in the collection.
        /// </summary>
        readonly Agent m_Agent;

        public AgentCommandTests(Agent agent)
        {
            m_Agent = agent;
        }

        /// <summary>
        /// Reads the list through the agent's own GET, so it checks what the web API reports rather
        /// than the database.
        /// </summary>
        static JArray StoredPrinters()
        {
            return (JArray)Agent.Send("GET", "/api/v1/agent/AllStoredPrinters").Json["AllStoredPrinters"];
        }

        [Fact]
        public void J8_SetPrintersReplacesAndAddPrintersAddsWhatTheDevicesReport()
        {
            PrinterStandIn first = m_Agent.Standard[0];
            PrinterStandIn second = m_Agent.Standard[3];

            // Both marks are taken before the PUT, so later checks see only requests and log text
            // this command caused.
            int mark = m_Agent.Mark();
            int logMark = LogFile.ReadLogFile().Length;
            Reply pending = Agent.Send("PUT", "/api/v1/agent", "{\"SetPrinters\":[" + Agent.PrinterEntry(first.IP, "Front desk Küche") + "]}");
            // The PUT answers before the work is done. The result comes later as a
            // SetPrintersComplete event on /completion, the path the fixture subscribes, with an
            // empty serial number.
            Assert.False((bool)pending.Json["Success"]["Completed"]);
            m_Agent.WaitEvent(mark, "/completion", "SetPrintersComplete", "", 90);
            JToken only = StoredPrinters().Single();
            Assert.Equal(first.SerialNumber, (string)only["SerialNumber"]);
            Assert.Equal("Front desk Küche", (string)only["FriendlyName"]);
            Assert.DoesNotContain("\0", LogFile.ReadLogFile().Substring(logMark));
            Assert.Equal("TM-T88VI_" + first.SerialNumber, (string)only["PrinterID"]);

            mark = m_Agent.Mark();
            Agent.Send("PUT", "/api/v1/agent", "{\"AddPrinters\":[" + Agent.PrinterEntry(second.IP, "") + "]}");
            m_Agent.WaitEvent(mark, "/completion", "AddPrintersComplete", "", 90);
            // Both serials are sorted, so list order doesn't matter; finding the first one proves
            // AddPrinters kept it.
            Assert.Equal(new[] { first.SerialNumber, second.SerialNumber }, StoredPrinters().Select(e => (string)e["SerialNumber"]).OrderBy(s => s));
            Assert.Equal("UB-E03", Database.Instance.GetPrinter(second.SerialNumber).GeneralInfo.UIBModel);
            // Monitoring was restarted with the stored printers.
            Agent.WaitForPoll(second);

            // An empty body and cut-off JSON both give 400 with ErrorType OtherError.
            Reply empty = Agent.Send("PUT", "/api/v1/agent", "");
            Assert.Equal(400, empty.Status);
            Assert.Equal("OtherError", (string)empty.Json["Error"]["ErrorType"]);
            Reply invalid = Agent.Send("PUT", "/api/v1/agent", "{\"SetPrinters\":[{");
            Assert.Equal(400, invalid.Status);
            Assert.Equal("OtherError", (string)invalid.Json["Error"]["ErrorType"]);
        }

        [Fact]
        public void J10_SubscribeAndUnSubscribeEachEventType()
        {
            foreach (string type in new[] { "Heartbeat", "Alert", "Completion" })
            {
                // A second Subscribe to the same path with a new token must return the same UUID,
                // which starts with the agent ID and a dash.
                string uuid = m_Agent.Subscribe(type, "/j10-" + type, "t1");
                Assert.StartsWith(Configuration.Instance.PICAgentID + "-", uuid);
                Assert.Equal(uuid, m_Agent.Subscribe(type, "/j10-" + type, "t2"));
                // As with Subscribe, the agent answers an empty body when the subscriber list is busy.
                Reply gone = null;
                // The request is sent again every 200 ms for up to 10 s until the body is not
                // empty; gone keeps the last reply.
                Agent.WaitUntil(() => (gone = Agent.Send("POST", "/api/v1/agent", "{\"UnSubscribe\":{\"EventType\":\"" + type + "\",\"SubscriberUUID\":\"" + uuid + "\"}}")).Body != "", 10, "an unsubscription");
                Assert.Equal(uuid + ": successfully unsubscribed from " + type + " events.", (string)gone.Json["Success"]["Description"]);
            }
            // The unsubscribed heartbeat path gets nothing more.
            int mark = m_Agent.Mark();
            // The fixture sets SendStatusPeriod to 2, so five seconds span at least two heartbeat
            // periods.
            System.Threading.Thread.Sleep(5000);
            Assert.DoesNotContain(m_Agent.Pics.GetReceived().Skip(mark), r => r.Path == "/j10-Heartbeat");

            // An unknown event type, an empty CallbackURL or an empty SubscriberUUID gives
            // ParameterValueInvalid. A body with no command, or one cut off mid-JSON, gives
            // ParameterInvalid.
            Assert.Equal("ParameterValueInvalid", BadRequest("{\"Subscribe\":{\"EventType\":\"Weather\",\"CallbackURL\":\"https://localhost:8143/x\",\"AccessToken\":\"t\"}}"));
            Assert.Equal("ParameterValueInvalid", BadRequest("{\"Subscribe\":{\"EventType\":\"Alert\",\"CallbackURL\":\"\",\"AccessToken\":\"t\"}}"));
            Assert.Equal("ParameterValueInvalid", BadRequest("{\"UnSubscribe\":{\"EventType\":\"Alert\",\"SubscriberUUID\":\"\"}}"));
            Assert.Equal("ParameterInvalid", BadRequest("{}"));
            Assert.Equal("ParameterInvalid", BadRequest("{\"Subscribe\":"));

            // A body that arrives in two parts is read whole.
            string uuid2 = null;
            // The first 30 bytes go alone and the rest 500 ms later; the call is retried while the
            // answer is empty.
            Agent.WaitUntil(() => (uuid2 = SendInTwoParts("{\"Subscribe\":{\"EventType\":\"Completion\",\"CallbackURL\":\"https://localhost:8143/j10-parts\",\"AccessToken\":\"t\"}}", 30)) != "", 10, "a subscription");
            // Subscribing the same path again returns the existing UUID, so equality shows the
            // two-part body was read whole.
            Assert.Equal(m_Agent.Subscribe("Completion", "/j10-parts"), (string)JObject.Parse(uuid2)["Success"]["Description"]);
        }

        /// <summary>
        /// Asserts the 400 status and returns the ErrorType.
        /// </summary>
        static string BadRequest(string body)
        {
            Reply reply = Agent.Send("POST", "/api/v1/agent", body);
            Assert.Equal(400, reply.Status);
            return (string)reply.Json["Error"]["ErrorType"];
        }

        // POSTs the body to /api/v1/agent in two writes, the second half a moment later; returns the answer.
        static string SendInTwoParts(string body, int split)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://localhost:8043/api/v1/agent");
            request.Method = "POST";
            request.Timeout = 90000;
            request.KeepAlive = false;
            // Any server certificate is accepted, as in Agent.Send.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("mivolix:mivolix"));
            // With buffering off and ContentLength set, each Write goes out when called, so the
            // agent first sees only split bytes. The split must be smaller than the body, or the
            // second Write gets a negative count.
            request.AllowWriteStreamBuffering = false;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, split);
                stream.Flush();
                Thread.Sleep(500);
                stream.Write(bytes, split, bytes.Length - split);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void J10_RegisterAllPrintersAndDiscoverPrintersReplace()
        {
            // Stores the six standard printers only if they aren't already stored with these IPs.
            // The poll wait then makes sure monitoring runs with them.
            m_Agent.UseStandardPrinters();
            Agent.WaitForPoll(m_Agent.Standard[0]);
            int mark = m_Agent.Mark();
            // RegisterAllPrinters reports Completed at once. The registrations arrive afterwards
            // on "/", one per printer, each carrying its serial and IP.
            Assert.True((bool)Agent.Send("POST", "/api/v1/agent", "{\"RegisterAllPrinters\":{}}").Json["Success"]["Completed"]);
            foreach (PrinterStandIn p in m_Agent.Standard)
            {
                m_Agent.WaitReceived(mark, Agent.Registration(p.SerialNumber, p.IP), 30);
            }

            // Replace drops the stored printers; detection and monitoring find the supported ones again.
            PrinterStandIn kds = m_Agent.StartPrinter(new PrinterStandIn("127.0.0.19", "TM-T88V-i") { FirmwareVersion = "KDS 1.0" });
            PrinterStandIn other = m_Agent.StartPrinter(new PrinterStandIn("127.0.0.20", "UB-E04") { PrinterType = "TM-U220", UIBModel = "UB-E02" });
            int logMark = LogFile.ReadLogFile().Length;
            mark = m_Agent.Mark();
            Assert.True((bool)Agent.Send("POST", "/api/v1/agent", "{\"DiscoverPrinters\":{\"Action\":\"Replace\"}}").Json["Success"]["Completed"]);
            foreach (PrinterStandIn p in m_Agent.Standard)
            {
                m_Agent.WaitReceived(mark, Agent.Registration(p.SerialNumber, p.IP), 60);
                // Replace first drops the stored printers, so each standard printer must be
                // registered and stored again.
                Agent.WaitUntil(() => Database.Instance.GetPrinter(p.SerialNumber) != null, 30, "stored " + p.SerialNumber);
            }
            // The two drops show only as log text written after logMark.
            Agent.WaitUntil(() => LogFile.ReadLogFile().Substring(logMark).Contains("KDS printer/box"), 30, "the KDS printer dropped");
            Agent.WaitUntil(() => LogFile.ReadLogFile().Substring(logMark).Contains("UIB=UB-E02, Printer=TM-U220, IP=127.0.0.20. Discarding."), 30, "the unsupported printer dropped");
            Assert.Null(Database.Instance.GetPrinter(kds.SerialNumber));
            Assert.Null(Database.Instance.GetPrinter(other.SerialNumber));
            // No request after mark may mention either dropped serial.
            Assert.DoesNotContain(m_Agent.Pics.GetReceived().Skip(mark), r => r.Body.Contains(kds.SerialNumber) || r.Body.Contains(other.SerialNumber));
        }
    }
}
