/*
 * Tests the printer commands of the REST API at /api/v1/printer/{serial} against the standard
 * printers of the shared Agent fixture. Each test sends a request, checks the immediate answer
 * with Success, and then reads the printer object's state through Agent.Read or waits for a
 * completion event. Commands whose answer reports Completed false finish later, so helpers such as
 * Put and UpdateFirmware take a mark first and then wait for the matching event posted to
 * /completion. Some tests call Printer and PICAgentFile methods directly, and helpers build RCX
 * and PKCS#12 files for the upload tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BriviBex.Stubs;
using Mivolix.Encryption;
using Mivolix.FirmwareUpdate;
using Mivolix.REST;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BriviBex.Tests
{
    // J7, J9 and J11: GET, PUT and POST on /api/v1/printer/{serial}, carried out on the printer stand-ins.
    [Collection("Agent")]
    public class PrinterCommandTests
    {
        readonly Agent m_Agent;

        public PrinterCommandTests(Agent agent)
        {
            m_Agent = agent;
        }

        static string Url(PrinterStandIn p)
        {
            return "/api/v1/printer/" + p.SerialNumber;
        }

        /// <summary>
        /// Checks HTTP 200 and the Success.Completed flag: true means the command finished within
        /// the request, false means a completion event follows.
        /// </summary>
        static JObject Success(Reply reply, bool completed)
        {
            Assert.Equal(200, reply.Status);
            Assert.Equal(completed, (bool)reply.Json["Success"]["Completed"]);
            return reply.Json;
        }

        [Fact]
        public void J7_GetReadsEveryValueGroupFromEachModel()
        {
            m_Agent.UseStandardPrinters();
            // Only the first five standard printers are read here, and the certificate list is
            // read from two of them below.
            foreach (PrinterStandIn p in m_Agent.Standard.Take(5))
            {
                JToken general = Agent.Send("GET", Url(p) + "/General").Json["General"];
                Assert.Equal(p.SerialNumber, (string)general["SerialNumber"]);
                Assert.Equal(p.MACAddress, (string)general["MACAddressWired"]);
                Assert.Equal(p.FirmwareVersion, (string)general["FirmwareVersion"]);
                Reply wired = Agent.Send("GET", Url(p) + "/WiredLan");
                // Checks the raw body text for a quote, comma and space before a closing brace, a
                // leftover separator that the parsed values below would not show.
                Assert.DoesNotContain("\", }", wired.Body);
                Assert.Equal(p.IP, (string)wired.Json["WiredLan"]["IPAddress"]);
                Assert.NotEmpty((string)Agent.Send("GET", Url(p) + "/WirelessLan").Json["WirelessLan"]["NetworkMode"]);
                Assert.False((bool)Agent.Send("GET", Url(p) + "/PrinterStatus").Json["PrinterStatus"]["NoResponse"]);
            }
            foreach (PrinterStandIn p in new[] { m_Agent.Standard[0], m_Agent.Standard[2] })
            {
                JToken list = Agent.Send("GET", Url(p) + "/CertificateList").Json["CertificateList"];
                // The list has to name the PrinterID that the agent's database holds for the
                // printer.
                Assert.Equal(Database.Instance.GetPrinter(p.SerialNumber).GeneralInfo.PrinterID, (string)list["PrinterID"]);
                Assert.IsType<JArray>(list["ClientCertificates"]);
                Assert.IsType<JArray>(list["CACertificates"]);
            }
        }

        [Fact]
        public void J9_PutWritesOnlyTheSuppliedValuesAndCompletesAtTheNextStatus()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[0];
            Agent.WaitForPoll(p);
            // The restart count is read first, so each applied settings write can be checked to
            // cause exactly one restart.
            int restarts = Agent.Read(p, x => x.Restarts);

            Put(p, "{\"PrinterSettings\":{\"PrintSpeed\":9,\"PrintDensity\":-2}}", "Printer settings have been updated.");
            Assert.Equal(9, Agent.Read(p, x => x.CustomValues[6]));
            // Negative settings are written as unsigned 16-bit values: -2 becomes 65536 - 2 =
            // 65534.
            Assert.Equal(65534, Agent.Read(p, x => x.CustomValues[5]));
            // Key 97 was never supplied, so it must stay absent: only the values given in the PUT
            // are written.
            Assert.False(Agent.Read(p, x => x.CustomValues.ContainsKey(97)));
            Assert.Equal(restarts + 1, Agent.Read(p, x => x.Restarts));

            Put(p, "{\"WiredLan\":{\"DNSServerSettingMethod\":\"Manual\",\"DNSServerIPAddress1\":\"127.0.0.53\"}}", "Wired network settings have been updated.");
            Assert.Equal("1 127.0.0.53 0.0.0.0 " + p.IP, Agent.Read(p, x => string.Join(" ", x.Values["W_DS1"], x.Values["W_DS2"], x.Values["W_DS3"], x.Values["W_IP1"])));

            Put(p, "{\"WirelessLan\":{\"SSID\":\"j9-net\"}}", "Wireless network settings have been updated.");
            Assert.Equal("j9-net 1", Agent.Read(p, x => x.Values["W_WL21"] + " " + x.Values["W_WL2"]));

            // Form-reserved characters reach the TM-T88V-i and the UB-E03 as given; UsingAPIPA false turns APIPA off.
            foreach (PrinterStandIn q in new[] { m_Agent.Standard[1], m_Agent.Standard[3] })
            {
                Put(q, "{\"WirelessLan\":{\"SSID\":\"shop & co\",\"EncryptionMethod\":\"WPA2-PSK(AES)\",\"PresharedKey\":\"k&y+1%=x\",\"UsingAPIPA\":false}}", "Wireless network settings have been updated.");
                // Standard[1] keeps its APIPA value under the "Wireless." prefix and Standard[3]
                // keeps it under "TCPIP.", so the key is picked per printer.
                string tcpip = q == m_Agent.Standard[1] ? "Wireless." : "TCPIP.";
                Assert.Equal("shop & co|k&y+1%=x|Disable", Agent.Read(q, x => x.Values["Wireless.SSID"] + "|" + x.Values["Wireless.PresharedKey"] + "|" + x.Values[tcpip + "APIPA"]));
            }

            // A DNS address that the printer refuses: the write fails and the printer is not restarted
            restarts = Agent.Read(p, x => x.Restarts);
            int mark = m_Agent.Mark();
            // The last octet 530 is out of range. The request is still accepted with Completed
            // false, and the failure only shows as an Error completion event with no restart.
            Success(Agent.Send("PUT", Url(p), "{\"WiredLan\":{\"DNSServerSettingMethod\":\"Manual\",\"DNSServerIPAddress1\":\"127.0.0.530\"}}"), false);
            Assert.Equal("Error", (string)m_Agent.WaitEvent(mark, "/completion", "PUTValuesComplete", p.SerialNumber, 30)["Severity"]);
            Assert.Equal(restarts, Agent.Read(p, x => x.Restarts));

            // The TM-T88VI-iHub resends the printer's host-name and register settings unchanged
            PrinterStandIn hub = m_Agent.Standard[2];
            Agent.WaitForPoll(hub);
            Put(hub, "{\"WiredLan\":{\"DNSServerSettingMethod\":\"Manual\",\"DNSServerIPAddress1\":\"127.0.0.53\"}}", "Wired network settings have been updated.");
            // For the hub, the untouched W_DS5 and W_DS11 values have to come back as "0".
            Assert.Equal("1 127.0.0.53 0 0", Agent.Read(hub, x => string.Join(" ", x.Values["W_DS1"], x.Values["W_DS2"], x.Values["W_DS5"], x.Values["W_DS11"])));

            // A completion that finds the subscriber list busy goes out at a later status.
            mark = m_Agent.Mark();
            // The agent runs in this process, so holding the subscriber-list lock on the test
            // thread makes the agent find the list busy when the completion is due.
            System.Threading.Monitor.Enter(Configuration.s_CompletionEventSubscribersLock);
            try
            {
                Success(Agent.Send("PUT", Url(p), "{\"WirelessLan\":{\"SSID\":\"j9-busy\"}}"), false);
                Agent.WaitUntil(() => Agent.Read(p, x => x.Values["W_WL21"]) == "j9-busy", 30, "the new SSID");
                Agent.WaitForPoll(p);
                // Two polls pass while the lock is held, so the completion could not be sent at
                // the status that followed the write.
                Agent.WaitForPoll(p);
            }
            finally
            {
                // Released in finally, so the lock is not left held for later tests if an
                // assertion fails.
                System.Threading.Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
            }
            // After the release, the held completion must still go out with its usual description.
            Assert.Equal("Wireless network settings have been updated.", (string)m_Agent.WaitEvent(mark, "/completion", "PUTValuesComplete", p.SerialNumber, 30)["Description"]);
        }

        /// <summary>
        /// Takes the mark before sending, so the completion event cannot come before the mark; the
        /// event must then be Info with the given description.
        /// </summary>
        void Put(PrinterStandIn p, string body, string description)
        {
            int mark = m_Agent.Mark();
            Success(Agent.Send("PUT", Url(p), body), false);
            JToken e = m_Agent.WaitEvent(mark, "/completion", "PUTValuesComplete", p.SerialNumber, 30);
            Assert.Equal("Info", (string)e["Severity"]);
            Assert.Equal(description, (string)e["Description"]);
        }

        [Fact]
        public void J11_TestPrintAndPasswordChangeReachThePrinter()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[1];

            Success(Agent.Send("POST", Url(p), "{\"TestPrint\":{\"TestPrintType\":\"Normal\"}}"), true);
            // The printed text must start the test print block and later hold the printer's serial
            // number on a following line.
            Assert.Matches("TEST PRINT: Normal\n(.*\n)*Serial number: " + p.SerialNumber, Agent.Read(p, x => x.Printed.ToString()));

            Reply wrong = Agent.Send("POST", Url(p), "{\"ChangePrinterPassword\":{\"OldPassword\":\"wrong\",\"NewPassword\":\"new1\"}}");
            // A wrong old password is answered with an OtherError error and not with Success.
            Assert.Equal("OtherError", (string)wrong.Json["Error"]["ErrorType"]);
            Success(Agent.Send("POST", Url(p), "{\"ChangePrinterPassword\":{\"OldPassword\":\"mivolix\",\"NewPassword\":\"new1\"}}"), true);
            Assert.Equal("new1", Agent.Read(p, x => x.Password));
            // The agent keeps the new password in its database, encrypted with PasswordKey.
            Assert.Equal("new1", AESEncryption.Decrypt(Database.Instance.GetPrinter(p.SerialNumber).Password, REST.PasswordKey));
            // The stored new password is used for the change back.
            Success(Agent.Send("POST", Url(p), "{\"ChangePrinterPassword\":{\"OldPassword\":\"new1\",\"NewPassword\":\"mivolix\"}}"), true);
            Assert.Equal("mivolix", Agent.Read(p, x => x.Password));

            // Form-reserved characters reach the TM-T88V-i and the UB-E03 as given, old and new.
            foreach (PrinterStandIn q in new[] { p, m_Agent.Standard[3] })
            {
                // The old and new passwords contain &, +, % and =, which have to reach each
                // printer unchanged.
                Success(Agent.Send("POST", Url(q), "{\"ChangePrinterPassword\":{\"OldPassword\":\"mivolix\",\"NewPassword\":\"p&ss+w%rd=1\"}}"), true);
                Assert.Equal("p&ss+w%rd=1", Agent.Read(q, x => x.Password));
                Success(Agent.Send("POST", Url(q), "{\"ChangePrinterPassword\":{\"OldPassword\":\"p&ss+w%rd=1\",\"NewPassword\":\"mivolix\"}}"), true);
                Assert.Equal("mivolix", Agent.Read(q, x => x.Password));
            }
        }

        [Fact]
        public void J11_ResetsAreConfirmedByCompletionEvents()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn soft = m_Agent.Standard[3];
            PrinterStandIn factory = m_Agent.Standard[0];
            Agent.WaitForPoll(soft);
            int restarts = Agent.Read(soft, x => x.Restarts);
            // Agent.Read runs the lambda on the printer, so the assignment sets a Location value
            // that the factory reset must clear.
            Agent.Read(factory, x => x.Values["Location"] = "J11 shelf");

            int mark = m_Agent.Mark();
            Success(Agent.Send("POST", Url(soft), "{\"SoftReset\":{}}"), false);
            // A soft reset is confirmed by an event of type "Reset" and has to restart the printer
            // once.
            m_Agent.WaitEvent(mark, "/completion", "Reset", soft.SerialNumber, 30);
            Assert.Equal(restarts + 1, Agent.Read(soft, x => x.Restarts));

            mark = m_Agent.Mark();
            Success(Agent.Send("POST", Url(factory), "{\"FactoryReset\":{}}"), false);
            m_Agent.WaitEvent(mark, "/completion", "FactoryReset", factory.SerialNumber, 30);
            Assert.Equal("", Agent.Read(factory, x => x.Values["Location"]));

            // A printer that refuses the factory reset (its password was changed at the device) is not reported reset.
            foreach (PrinterStandIn refusing in new[] { m_Agent.Standard[1], m_Agent.Standard[3], m_Agent.Standard[4] })
            {
                // The device password changes while the agent keeps the old one, so
                // FactoryResetPrinter, called on the agent's Printer object, must return -1.
                Agent.Read(refusing, x => x.Password = "set at the device");
                Assert.Equal(-1, Database.Instance.GetPrinter(refusing.SerialNumber).FactoryResetPrinter());
                Agent.Read(refusing, x => x.Password = "mivolix");
            }

            // A printer whose ESC/POS port cannot be reached is not reported reset.
            foreach (string uib in new[] { "UB-IU-01c", "UB-E03", "UB-E04" })
            {
                // The same unreachable printer is built for each of the three interfaces, and
                // ResetPrinter must return -1 for each.
                Printer unreachable = Printer.CreateNewPrinter("XJ11OFF", "00000000", "TM-T88V", uib, "Till 97", "Till 97", "00:26:AB:00:00:97", "", "", "127.0.0.97", "0",
                    AESEncryption.Encrypt("mivolix", REST.UserNameKey), AESEncryption.Encrypt("mivolix", REST.PasswordKey));
                Assert.Equal(-1, unreachable.ResetPrinter());
            }
        }

        [Fact]
        public void J11_DeletePrinterRetrieveLogFileAndUnknownCommand()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[4];
            Printer staged = Printer.CreateNewPrinter("XJ11DEL", "00000000", "TM-T88V", "UB-E04", "Till 98", "Till 98", "00:26:AB:00:00:98", "", "", "127.0.0.98", "0",
                AESEncryption.Encrypt("mivolix", REST.UserNameKey), AESEncryption.Encrypt("mivolix", REST.PasswordKey));
            // The printer is added and saved at once, so it has a table row for the delete to
            // remove.
            Database.Instance.AddPrinter(staged);
            Database.Instance.SaveDatabase();
            Assert.Equal(1L, Convert.ToInt64(Agent.Sql("SELECT COUNT(*) FROM printers WHERE SerialNumber = 'XJ11DEL'")));

            // A printer error in the log must not turn the log's answer into an error.
            Agent.Send("POST", Url(p), "{\"ChangePrinterPassword\":{\"OldPassword\":\"wrong\",\"NewPassword\":\"new1\"}}");
            // Deleting has to remove the printer both from memory and from the table.
            Success(Agent.Send("POST", "/api/v1/printer/XJ11DEL", "{\"DeletePrinter\":{}}"), true);
            Assert.Null(Database.Instance.GetPrinter("XJ11DEL"));
            Assert.Equal(0L, Convert.ToInt64(Agent.Sql("SELECT COUNT(*) FROM printers WHERE SerialNumber = 'XJ11DEL'")));

            // The agent log comes back Base64-encoded in Success.Description. It has to hold the
            // delete and the error from the wrong password change sent earlier, and the answer
            // must still be Success.
            string log = Encoding.UTF8.GetString(Convert.FromBase64String((string)Success(Agent.Send("POST", Url(p), "{\"RetrieveLogFile\":{\"LogFileType\":\"Agent\"}}"), true)["Success"]["Description"]));
            Assert.Contains("Deleting printer SerialNo='XJ11DEL'", log);
            Assert.Contains("Error", log);
            Assert.DoesNotContain("XJ11DEL", Agent.Send("GET", "/api/v1/agent/AllStoredPrinters").Body);

            // An empty body names no command, so the answer is a CommandUnknown error.
            Assert.Equal("CommandUnknown", (string)Agent.Send("POST", Url(p), "").Json["Error"]["ErrorType"]);
        }

        [Fact]
        public void J11_CertificateUploadIsImportedByModelsThatTakeOne()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[2];
            // The body carries the PKCS#12 data as Base64; Info1 gives its format, Info2 a file
            // name and Info3 its password.
            string body = "{\"UploadData\":{\"DataType\":\"Certificate\",\"Info1\":\"pfx\",\"Info2\":\"j11.pfx\",\"Info3\":\"pw\",\"Base64Data\":\"" + Convert.ToBase64String(MakePfx("J11Cert", "pw")) + "\"}}";

            Success(Agent.Send("POST", Url(p), body), true);
            // The printer must hold a certificate whose subject starts with the common name used
            // to make it.
            Assert.Contains(Agent.Read(p, x => x.Certificates.ToList()), c => c.StartsWith("CN=J11Cert,"));
            JToken list = Agent.Send("GET", Url(p) + "/CertificateList").Json["CertificateList"];
            Assert.Contains(list["ClientCertificates"], c => ((string)c["Subject"]).Contains("J11Cert"));

            // The same upload sent to Standard[4] has to be refused with OtherError.
            Assert.Equal("OtherError", (string)Agent.Send("POST", Url(m_Agent.Standard[4]), body).Json["Error"]["ErrorType"]);
        }

        [Fact]
        public void J11_FirmwareUpdateRejectsAnotherModelsFileAndAFailedDownload()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[0];
            Agent.WaitForPoll(p);
            File.WriteAllBytes(Path.Combine(Agent.Folder, "files", "j11-t88v.rcx"), Rcx("TMiBasic"));

            UpdateFirmware(p, "j11-t88v.rcx", "Error", "The printer firmware update was unsuccessful.", 60);
            UpdateFirmware(p, "j11-missing.rcx", "Error", "The firmware update file was invalid or could not be downloaded.", 60);
            // Neither failed update may send any firmware to the printer.
            Assert.Equal(0, Agent.Read(p, x => x.FirmwareUploads.Count));
        }

        [Fact]
        public void J11_FirmwareUpdateUploadsTheFileAndCompletes()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[5];
            Agent.WaitForPoll(p);
            byte[] rcx = Rcx("TM-T88VI");
            File.WriteAllBytes(Path.Combine(Agent.Folder, "files", "j11-t88vi.rcx"), rcx);

            // The agent waits 180 s after the upload before it reports.
            UpdateFirmware(p, "j11-t88vi.rcx", "Info", "The printer firmware update has been completed.", 240);
            // The printer must get exactly one upload, with the same bytes as the file served.
            Assert.Equal(rcx, Agent.Read(p, x => x.FirmwareUploads.Single()));
            // The messages printed before and after the update have to appear in that order.
            Assert.Matches("FIRMWARE UPDATE STARTED(.|\n)*FIRMWARE UPDATE COMPLETED", Agent.Read(p, x => x.Printed.ToString()));
        }

        [Fact]
        public void J11_AFirmwareFileDownloadedAgainIsReadAnew()
        {
            string served = Path.Combine(Agent.Folder, "files", "j11-again.rcx");
            // The same PICAgentFile object downloads the file twice, and the second download must
            // replace the data and model read the first time.
            PICAgentFile file = new PICAgentFile("j11-again.rcx");
            File.WriteAllBytes(served, Rcx("TMiBasic"));
            // DownloadFile returns 0 when it succeeds; the file made with "TMiBasic" has to be
            // read as a TM_T88V file.
            Assert.Equal(0, file.DownloadFile("https://localhost:8143/files/j11-again.rcx", null, null));
            Assert.Equal(RCXFile.PrinterModels.TM_T88V, file.RCXFile.PrinterModel);
            Assert.Equal(File.ReadAllBytes(served), file.Data);

            File.WriteAllBytes(served, Rcx("TM-T88VI"));
            Assert.Equal(0, file.DownloadFile("https://localhost:8143/files/j11-again.rcx", null, null));
            // After the served file is rewritten, the same object has to report TM_T88VI and the
            // new bytes.
            Assert.Equal(RCXFile.PrinterModels.TM_T88VI, file.RCXFile.PrinterModel);
            Assert.Equal(File.ReadAllBytes(served), file.Data);
        }

        /// <summary>
        /// Waits for the FirmwareUpdate completion for this printer and checks its severity and
        /// description; seconds sets how long to wait.
        /// </summary>
        void UpdateFirmware(PrinterStandIn p, string file, string severity, string description, int seconds)
        {
            int mark = m_Agent.Mark();
            Success(Agent.Send("POST", Url(p), "{\"UploadData\":{\"DataType\":\"FirmwareUpdate\",\"DataDownloadUrl\":\"https://localhost:8143/files/" + file + "\"}}"), false);
            JToken e = m_Agent.WaitEvent(mark, "/completion", "FirmwareUpdate", p.SerialNumber, seconds);
            Assert.Equal(severity, (string)e["Severity"]);
            Assert.Equal(description, (string)e["Description"]);
        }

        // A minimal RCX file: a TM-T88VI one is taken whole; a TM-T88V ("TMiBasic") one has its 11 sections (empty) after 0xFF.
        static byte[] Rcx(string model)
        {
            // The header line names the model, followed by a line of 80 dashes.
            List<byte> data = new List<byte>(Encoding.ASCII.GetBytes("RCX IXVOMEX MIVOLIX MivolixNet Form " + model + "\n" + new string('-', 80) + "\n"));
            if (model == "TMiBasic")
            {
                data.Add(0xFF);
                // Adds 11 copies of a fixed ASCII string after the 0xFF byte.
                for (int i = 0; i < 11; i++)
                {
                    data.AddRange(Encoding.ASCII.GetBytes("IXVOMEX MIVOLIX MivolixNet Data"));
                }
            }
            else
            {
                for (int i = 0; i < 1000; i++)
                {
                    // Fills with 1000 bytes from i * 7 cut to a byte; for example, i = 37 gives
                    // 259, stored as 3.
                    data.Add((byte)(i * 7));
                }
            }
            return data.ToArray();
        }

        // A self-signed PKCS#12 certificate made with openssl (3DES, which Mono reads).
        static byte[] MakePfx(string commonName, string password)
        {
            // Every call uses the same folder, so the key, certificate and PKCS#12 files of
            // earlier calls are overwritten.
            string folder = Path.Combine(Agent.Folder, "pfx");
            Directory.CreateDirectory(folder);
            // The first command makes a key and a self-signed certificate valid for 2 days; the
            // second packs both into a password-protected PKCS#12 file.
            foreach (string arguments in new[]
            {
                "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=" + commonName,
                "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:" + password + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1"
            })
            {
                using (Process process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = folder }))
                {
                    // Error output is read before WaitForExit, so openssl cannot block on a full
                    // pipe; a non-zero exit code fails the test.
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }
            }
            return File.ReadAllBytes(Path.Combine(folder, "cert.pfx"));
        }
    }
}
