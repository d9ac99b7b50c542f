/*
 * Tests the agent's heartbeat and alert events end to end. Each test sets status words or
 * answering flags on printer objects, subscribes callbacks, and then waits for the requests the
 * agent posts to the Pics server object. A mark taken from the received-request list limits every
 * wait to requests that arrive after it. Replies queued on the server go back to the agent with
 * its next heartbeat, and their effects are detected as later requests. Printers come from the
 * shared Agent collection fixture, so each changed Asb or Answering value is reset in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BriviBex.Stubs;
using Mivolix.Encryption;
using Mivolix.Logging;
using Mivolix.REST;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BriviBex.Tests
{
    // J12 and J13: heartbeats and their replies, monitoring and its alerts.
    [Collection("Agent")]
    public class EventTests
    {
        readonly Agent m_Agent;

        /// <summary>
        /// xUnit passes in the Agent collection fixture, so every class in the Agent collection
        /// shares the same running agent and printers.
        /// </summary>
        public EventTests(Agent agent)
        {
            m_Agent = agent;
        }

        /// <summary>
        /// The null-conditional index gives null when TryJson returns null, so predicates can look
        /// at requests that are not heartbeats without throwing.
        /// </summary>
        static JToken Heartbeat(PicServerStandIn.Received r)
        {
            return Agent.TryJson(r.Body)?["Heartbeat"];
        }

        [Fact]
        public void J12_HeartbeatsCarryUpdatedPrintersAndTheRepliesAreCarriedOut()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[0];
            PrinterStandIn changed = m_Agent.Standard[1];
            // Waits for a poll first, so the Asb change made later is a change from a status the
            // agent has already read.
            Agent.WaitForPoll(changed);
            string uuid = m_Agent.Subscribe("Heartbeat", "/heartbeat", "hb-token");
            // The mark is a position in the list of received requests (see Skip(mark) in the alert
            // test); the waits below only look at requests after it.
            int mark = m_Agent.Mark();

            PicServerStandIn.Received first = m_Agent.WaitReceived(mark, r => r.Path == "/heartbeat", 10);
            Assert.Equal("Bearer hb-token", first.Authorization);
            Assert.Equal(uuid, (string)Heartbeat(first)["SubscriberUUID"]);
            Assert.Equal(Configuration.Instance.PICAgentID, (string)Heartbeat(first)["PICAgentID"]);

            // The test expects this status word to appear as PrinterStatus "Offline" for the
            // changed printer in a heartbeat.
            changed.Asb = 0x08000000;
            try
            {
                // Heartbeats without a Printers list make the null-propagated result null rather
                // than false, so "== true" is needed to turn that into a non-match.
                PicServerStandIn.Received update = m_Agent.WaitReceived(mark, r => r.Path == "/heartbeat" && Heartbeat(r)?["Printers"]?.Any(e => (string)e["SerialNumber"] == changed.SerialNumber) == true, 15);
                Assert.Equal("Offline", (string)Heartbeat(update)["Printers"].Single(e => (string)e["SerialNumber"] == changed.SerialNumber)["PrinterStatus"]);
            }
            finally
            {
                // Cleared even when the wait fails, because the same printer object is used by the
                // later tests.
                changed.Asb = 0;
            }

            // Replies: GET and POST results are posted back, PUT is carried out.
            Reply("{\"GET\":{\"SerialNumber\":\"" + p.SerialNumber + "\",\"ValueGroup\":\"General\"}}",
                r => r.Path == "/heartbeat" && (string)Agent.TryJson(r.Body)?["General"]?["MACAddressWired"] == p.MACAddress && (string)Agent.TryJson(r.Body)["SerialNumber"] == p.SerialNumber);
            // The posted result is recognised by its Success member; the printed text then shows
            // that the test print reached printer p.
            Reply("{\"POST\":{\"SerialNumber\":\"" + p.SerialNumber + "\",\"TestPrint\":{\"TestPrintType\":\"FromHeartbeat\"}}}",
                r => r.Path == "/heartbeat" && Agent.TryJson(r.Body)?["Success"] != null);
            Assert.Contains("TEST PRINT: FromHeartbeat", Agent.Read(p, x => x.Printed.ToString()));
            // Queued directly because a PUT reply posts nothing back; its only visible effect is
            // value 7 under key 6 on the printer.
            m_Agent.Pics.QueueReply("/heartbeat", "{\"PUT\":{\"SerialNumber\":\"" + p.SerialNumber + "\",\"PrinterSettings\":{\"PrintSpeed\":7}}}");
            Agent.WaitUntil(() => Agent.Read(p, x => x.CustomValues.ContainsKey(6) && x.CustomValues[6] == 7), 15, "the print speed");

            // Error and agent command replies make the agent register again.
            PrinterStandIn unknown = m_Agent.Standard[2];
            // The unknown-printer error names one serial number in its Description, and the
            // expected effect is a registration of that printer at its address.
            Reply("{\"Error\":{\"ErrorType\":\"ERR_UNKNOWN_PRINTER\",\"Description\":\"" + unknown.SerialNumber + "\"}}", Agent.Registration(unknown.SerialNumber, unknown.IP));
            // A list with a serial number the agent does not have, and a space after the comma.
            Reply("{\"Error\":{\"ErrorType\":\"ERR_UNKNOWN_PRINTER\",\"Description\":\"XNOSUCH, " + p.SerialNumber + "\"}}", Agent.Registration(p.SerialNumber, p.IP));
            // An unknown-agent error with an empty Description is expected to make the agent
            // register itself again with a POST to "/".
            Reply("{\"Error\":{\"ErrorType\":\"ERR_UNKNOWN_AGENT\",\"Description\":\"\"}}",
                r => r.Path == "/" && (string)Agent.TryJson(r.Body)?["PICAgentRegistration"]?["PICAgentID"] == Configuration.Instance.PICAgentID);
            // The mark returned by Reply is reused below, so registrations that arrived while the
            // test waited for Standard[5] still count.
            int before = Reply("{\"AgentCommand\":{\"Command\":\"ReregisterPrinters\"}}", Agent.Registration(m_Agent.Standard[5].SerialNumber));
            foreach (PrinterStandIn s in m_Agent.Standard)
            {
                // Every standard printer has to be registered again after the ReregisterPrinters
                // command, not only the one that Reply waited for.
                m_Agent.WaitReceived(before, Agent.Registration(s.SerialNumber, s.IP), 15);
            }
        }

        [Fact]
        public void J12_AStatusChangeWhileAHeartbeatIsSentGoesInTheNextHeartbeat()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn changed = m_Agent.Standard[2];
            // The returned Printer is the agent's stored object; its status is read later to see
            // when the change has been polled.
            Printer stored = Agent.WaitForPoll(changed);
            // A subscriber that holds its first heartbeat until the change has been polled.
            List<string> beats = new List<string>();
            // held is set when the first heartbeat arrives; release lets that first request
            // finish.
            ManualResetEventSlim held = new ManualResetEventSlim();
            ManualResetEventSlim release = new ManualResetEventSlim();
            HttpListener slow = new HttpListener();
            // A fixed loopback port, so the subscription below can name this listener as its
            // callback URL.
            slow.Prefixes.Add("http://127.0.0.1:18143/");
            slow.Start();
            new Thread(() =>
            {
                try
                {
                    // The loop runs until GetContext throws after slow.Close in the finally block;
                    // the empty catch then ends the thread.
                    while (true)
                    {
                        HttpListenerContext context = slow.GetContext();
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        // Only the first request is held back; later heartbeats are recorded and
                        // answered at once.
                        if (!held.IsSet)
                        {
                            held.Set();
                            release.Wait();
                        }
                        // The test thread reads beats while this thread adds to it, so both take
                        // the same lock.
                        lock (beats)
                        {
                            beats.Add(body);
                        }
                        context.Response.Close(Encoding.UTF8.GetBytes("OK"), false);
                    }
                }
                catch (Exception)
                {
                    // closed
                }
            }) { IsBackground = true }.Start();
            // Subscribes through the agent's REST API instead of m_Agent.Subscribe, because the
            // callback has to be this listener and not the Pics server.
            string subscribe = "{\"Subscribe\":{\"EventType\":\"Heartbeat\",\"CallbackURL\":\"http://127.0.0.1:18143/slow\",\"AccessToken\":\"t\"}}";
            Reply reply = null;
            // Retried until the agent gives a non-empty body; the reply is assigned inside the
            // lambda so its JSON can be read after the wait.
            Agent.WaitUntil(() => (reply = Agent.Send("POST", "/api/v1/agent", subscribe)).Body != "", 10, "a subscription");
            string uuid = (string)reply.Json["Success"]["Description"];
            try
            {
                // Once held is set, the first heartbeat is in flight and blocked, so the status
                // change below happens while it is being sent.
                Assert.True(held.Wait(15000));
                changed.Asb = 0x08000000;
                // The stored status turning Offline shows the agent polled the change while the
                // first heartbeat was still blocked.
                Agent.WaitUntil(() => stored.PrinterStatus.GetSimpleStatus() == "Offline", 15, "the offline status");
                release.Set();
                Agent.WaitUntil(() =>
                {
                    lock (beats)
                    {
                        // Skip(1) leaves out the held first heartbeat, so the Offline status has
                        // to show up in a later heartbeat.
                        return beats.Skip(1).Any(b => Heartbeat(new PicServerStandIn.Received { Body = b })["Printers"].Any(e => (string)e["SerialNumber"] == changed.SerialNumber && (string)e["PrinterStatus"] == "Offline"));
                    }
                }, 15, "the change in a later heartbeat");
            }
            finally
            {
                // Set again in case an assertion failed before the release above, so the listener
                // thread does not stay blocked.
                release.Set();
                changed.Asb = 0;
                string unsubscribe = "{\"UnSubscribe\":{\"EventType\":\"Heartbeat\",\"SubscriberUUID\":\"" + uuid + "\"}}";
                Agent.WaitUntil(() => Agent.Send("POST", "/api/v1/agent", unsubscribe).Body != "", 10, "an unsubscription");
                // Closing the listener makes GetContext throw, which ends the listener thread.
                slow.Close();
            }
        }

        // Queues the reply to the next heartbeat and waits for its effect; returns the mark used.
        int Reply(string reply, System.Func<PicServerStandIn.Received, bool> effect)
        {
            // The mark is taken before the reply is queued, so an effect that follows the next
            // heartbeat cannot come before the mark.
            int mark = m_Agent.Mark();
            m_Agent.Pics.QueueReply("/heartbeat", reply);
            m_Agent.WaitReceived(mark, effect, 20, "the effect of " + reply);
            return mark;
        }

        [Fact]
        public void J13_StatusChangesRaiseAlertsAndSubscribersGetTheCurrentOnes()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[3];
            Printer stored = Agent.WaitForPoll(p);
            string uuid = m_Agent.Subscribe("Alert", "/alerts");
            int mark = m_Agent.Mark();
            try
            {
                // The test expects this status word to raise a CoverOpen alert with Severity
                // "Error".
                p.Asb = 0x20000000;
                JToken alert = m_Agent.WaitEvent(mark, "/alerts", "CoverOpen", p.SerialNumber, 15);
                Assert.Equal(uuid, (string)alert["SubscriberUUID"]);
                Assert.Equal("Error", (string)alert["Severity"]);
                // The alert's model is the stored printer model followed by "_UB-E03", the
                // interface given to this printer.
                Assert.Equal(stored.GeneralInfo.PrinterModel + "_UB-E03", (string)alert["PrinterModel"]);

                // A new subscriber gets the active conditions 7 s after subscribing.
                string snapshot = m_Agent.Subscribe("Alert", "/alerts-now");
                JToken current = m_Agent.WaitEvent(mark, "/alerts-now", "CoverOpen", p.SerialNumber, 20);
                Assert.Equal(snapshot, (string)current["SubscriberUUID"]);
                // Everything sent to the new subscriber since the mark has to mention this
                // printer's serial number.
                Assert.DoesNotContain(m_Agent.Pics.GetReceived().Skip(mark), r => r.Path == "/alerts-now" && !r.Body.Contains(p.SerialNumber));

                p.Asb = 0;
                m_Agent.WaitEvent(mark, "/alerts", "CoverOpen cleared", p.SerialNumber, 15);
                // A printer that stops answering is expected to raise NoResponse, and its return
                // is expected to raise "NoResponse cleared".
                p.Answering = false;
                m_Agent.WaitEvent(mark, "/alerts", "NoResponse", p.SerialNumber, 15);
            }
            finally
            {
                p.Asb = 0;
                p.Answering = true;
            }
            // Checked after the finally block has made the printer answer again; this line is not
            // reached when an earlier step fails.
            m_Agent.WaitEvent(mark, "/alerts", "NoResponse cleared", p.SerialNumber, 15);
        }

        [Fact]
        public void J13_APrinterAtANewAddressIsUpdatedAndRegisteredAgain()
        {
            m_Agent.UseStandardPrinters();
            Agent.WaitForPoll(m_Agent.Standard[0]);
            // Stored at 127.0.0.17; the same printer (MAC address) now answers at 127.0.0.18.
            PrinterStandIn moved = m_Agent.StartPrinter(new PrinterStandIn("127.0.0.18", "UB-E03") { SerialNumber = "XJ13MOVED" });
            Database.Instance.AddPrinter(Printer.CreateNewPrinter("XJ13MOVED", "00000000", "TM-T88V", "UB-E03", "Till 17", "Till 17", moved.MACAddress, "", "", "127.0.0.17", "0",
                AESEncryption.Encrypt("mivolix", REST.UserNameKey), AESEncryption.Encrypt("mivolix", REST.PasswordKey)));

            int mark = m_Agent.Mark();
            Agent.Send("POST", "/api/v1/agent", "{\"DiscoverPrinters\":{\"Action\":\"Append\"}}");
            m_Agent.WaitReceived(mark, Agent.Registration("XJ13MOVED", "127.0.0.18"), 30);
            // The stored entry must have the new address and still keep the PrinterID "Till 17"
            // from the stored row.
            JToken entry = ((JArray)Agent.Send("GET", "/api/v1/agent/AllStoredPrinters").Json["AllStoredPrinters"]).Single(e => (string)e["SerialNumber"] == "XJ13MOVED");
            Assert.Equal("127.0.0.18", (string)entry["IPAddress"]);
            Assert.Equal("Till 17", (string)entry["PrinterID"]);
        }

        [Fact]
        public void J13_APrinterThatWasUnreachableAtAPollIsHeardWhenItAnswers()
        {
            m_Agent.UseStandardPrinters();
            // Stored and monitored before it answers: its first status poll gets "port unreachable".
            PrinterStandIn late = new PrinterStandIn("127.0.0.41", "UB-E03");
            // The printer is stored before StartPrinter is called, and ReadPrintersFromDB makes
            // the monitoring take it up while nothing answers at its address.
            Database.Instance.AddPrinter(Printer.CreateNewPrinter(late.SerialNumber, "00000000", "TM-T88V", "UB-E03", "Till 41", "Till 41", late.MACAddress, "", "", late.IP, "0",
                AESEncryption.Encrypt("mivolix", REST.UserNameKey), AESEncryption.Encrypt("mivolix", REST.PasswordKey)));
            NonIntelligentPrinterProcessing.Instance.ReadPrintersFromDB();
            // Only log text written after this length is searched, so older refusals do not count.
            int logMark = LogFile.ReadLogFile().Length;
            Agent.WaitUntil(() => LogFile.ReadLogFile().Substring(logMark).Contains("ENPCMonitor exception: Connection refused"), 60, "the unanswered poll");
            // Starting the printer only after the refused poll shows that the agent keeps polling
            // a printer whose earlier poll failed.
            m_Agent.StartPrinter(late);
            Agent.WaitForPoll(late);
        }
    }
}
