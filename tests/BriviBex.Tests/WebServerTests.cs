/*
 * Drives the shared, already running agent over HTTPS on its printer port 8443 and its management
 * port. Calls that leave out the credential argument get 200 where an explicit null gets 401, so
 * the short form carries accepted credentials. Results are checked both through the API and in
 * this process through Database.Instance and LogFile. API errors come back as a 200 reply with
 * Error.ErrorType in the JSON body, which ErrorType reads.
 */
using System;
using System.Linq;
using BriviBex.Stubs;
using Mivolix.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BriviBex.Tests
{
    // J3 to J6 and the WebServer's error mapping, over HTTPS on the agent's two ports.
    [Collection("Agent")]
    public class WebServerTests
    {
        readonly Agent m_Agent;
        /// <summary>
        /// Assembly version expected on the info pages of both ports.
        /// </summary>
        readonly string m_Version = typeof(Configuration).Assembly.GetName().Version.ToString();

        public WebServerTests(Agent agent)
        {
            m_Agent = agent;
        }

        [Fact]
        public void J3_PrinterPortAnswersHeadAndInfoPageWithoutCredentials()
        {
            Assert.Equal(200, Agent.Send("HEAD", "/", null, null, 8443).Status);
            Reply page = Agent.Send("GET", "/", null, null, 8443);
            Assert.Equal(200, page.Status);
            Assert.Contains("MIVOLIX PICS Agent", page.Body);
            Assert.Contains("Version: " + m_Version, page.Body);
            // The printer port serves no API: an API path answers 404 there and a PUT to / answers
            // 400.
            Assert.Equal(404, Agent.Send("GET", "/api/v1/agent/AllStoredPrinters", null, null, 8443).Status);
            Assert.Equal(400, Agent.Send("PUT", "/", "{}", null, 8443).Status);
        }

        [Fact]
        public void J4_ManagementPortNeedsTheConfiguredCredentials()
        {
            Assert.Equal(401, Agent.Send("GET", "/", null, null).Status);
            // A wrong password and a wrong user name are each rejected.
            Assert.Equal(401, Agent.Send("GET", "/", null, "mivolix:wrong").Status);
            Assert.Equal(401, Agent.Send("GET", "/", null, "other:mivolix").Status);
            Assert.Equal(200, Agent.Send("HEAD", "/").Status);
            Reply page = Agent.Send("GET", "/");
            Assert.Equal(200, page.Status);
            Assert.Contains("Version: " + m_Version, page.Body);
            // Only / is served as a page; other static paths answer 404.
            Assert.Equal(404, Agent.Send("GET", "/favicon.ico").Status);
            Assert.Equal(404, Agent.Send("GET", "/index.html").Status);
        }

        [Fact]
        public void J5_AllStoredPrintersListsEachStoredPrinter()
        {
            m_Agent.UseStandardPrinters();
            JArray list = (JArray)Agent.Send("GET", "/api/v1/agent/AllStoredPrinters").Json["AllStoredPrinters"];
            foreach (PrinterStandIn p in m_Agent.Standard)
            {
                JToken entry = list.Single(e => (string)e["SerialNumber"] == p.SerialNumber);
                Printer stored = Database.Instance.GetPrinter(p.SerialNumber);
                Assert.Equal(Configuration.Instance.PICAgentID, (string)entry["PICAgentID"]);
                Assert.Equal(stored.GeneralInfo.PrinterID, (string)entry["PrinterID"]);
                Assert.StartsWith(p.PrinterType, (string)entry["PrinterModel"]);
                Assert.Equal(p.UIBModel, (string)entry["UIBModel"]);
                // The ID joins the reported model and the UIB model between fixed parts, e.g.
                // model X with UIB UB-E04 gives "…@@X_UB-E04@@1.0".
                Assert.Equal("Mivolix@@" + entry["PrinterModel"] + "_" + p.UIBModel + "@@1.0", (string)entry["ExtendedModelID"]);
                Assert.Equal(p.MACAddress, (string)entry["MACAddress"]);
                Assert.Equal(p.IP, (string)entry["IPAddress"]);
            }
        }

        [Fact]
        public void J6_LogfilesAnswersTheLastHundredLinesOfTheLog()
        {
            // A fresh GUID keeps lines from other tests or earlier runs from matching.
            string marker = "J6 " + Guid.NewGuid() + " line ";
            for (int i = 0; i < 150; i++)
            {
                LogFile.WriteToLogFile(marker + i + ".", "Info");
            }
            Reply reply = Agent.Send("GET", "/api/v1/agent/logfiles");
            Assert.Equal(200, reply.Status);
            Assert.Equal(100, reply.Body.TrimEnd('\n').Split('\n').Length);
            Assert.Contains(marker + "149.", reply.Body);
            Assert.DoesNotContain(marker + "0.", reply.Body);
            // The reply must be one contiguous piece of the log file as the test process reads it.
            Assert.Contains(reply.Body, LogFile.ReadLogFile());
            Assert.Equal(404, Agent.Send("GET", "/api/v1/agent/nosuch").Status);
        }

        [Fact]
        public void ErrorsAreMappedToTheirErrorTypes()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[4];
            Agent.WaitForPoll(p);

            Assert.Equal("PrinterUnknown", ErrorType(Agent.Send("GET", "/api/v1/printer/NOSUCH/General")));
            Assert.Equal("PrinterUnknown", ErrorType(Agent.Send("PUT", "/api/v1/printer/NOSUCH", "{\"WiredLan\":{\"IPAddress\":\"127.0.0.99\"}}")));
            // An unknown group on a known printer is OtherError, not PrinterUnknown.
            Assert.Equal("OtherError", ErrorType(Agent.Send("GET", "/api/v1/printer/" + p.SerialNumber + "/NoSuchGroup")));
            // Unknown API paths and unsupported methods answer with a plain 400 status instead of
            // an error body.
            Assert.Equal(400, Agent.Send("PUT", "/api/v1/other", "{}").Status);
            Assert.Equal(400, Agent.Send("DELETE", "/api/v1/agent").Status);

            // The finally block restores answering so later tests in the collection get a
            // responding printer.
            p.Answering = false;
            try
            {
                // Commands are only rejected as unreachable once the database shows NoResponse for
                // the printer.
                Agent.WaitUntil(() => Database.Instance.GetPrinter(p.SerialNumber).PrinterStatus.IsNoResponse(), 30, "NoResponse");
                Assert.Equal("PrinterNotReachable", ErrorType(Agent.Send("PUT", "/api/v1/printer/" + p.SerialNumber, "{\"WiredLan\":{\"IPAddress\":\"127.0.0.99\"}}")));
                Assert.Equal("PrinterNotReachable", ErrorType(Agent.Send("POST", "/api/v1/printer/" + p.SerialNumber, "{\"TestPrint\":{\"TestPrintType\":\"Normal\"}}")));
            }
            finally
            {
                p.Answering = true;
            }
            Agent.WaitUntil(() => !Database.Instance.GetPrinter(p.SerialNumber).PrinterStatus.IsNoResponse(), 30, "the printer's answer");
            // The rejected test print must never have reached the printer.
            Assert.DoesNotContain("TEST PRINT", Agent.Read(p, x => x.Printed.ToString()));
        }

        static string ErrorType(Reply reply)
        {
            // An error reply is still status 200; the error lives in the JSON body.
            Assert.Equal(200, reply.Status);
            return (string)reply.Json["Error"]["ErrorType"];
        }
    }
}
