using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BriviBex.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BriviBex.Tests
{
    // J2: the built agent starting in a folder of its own, on ports of its own.
    [Collection("Startup")]
    public class StartupTests
    {
        [Fact]
        public void J2_StartUpLogsConfigurationOpensDatabaseListensRegistersAndDetects()
        {
            Agent.EnterFolder();
            string folder = Path.Combine(Agent.Folder, "j2");
            Directory.CreateDirectory(folder);
            // These ports are distinct from the 8443 printer port that WebServerTests uses with
            // the shared agent.
            File.WriteAllText(Path.Combine(folder, "BriviBex_Configuration.json"),
                "{\"PICAgentID\":\"J2Agent\",\"PortNumberToPICServer\":8343,\"PortNumberFromPrinter\":8543,\"PortNumberFromPICServer\":8643,\"AuthenticationPassword\":\"j2secret\"}");
            // Mono's HttpListener takes the certificate of port N from N.cer and N.pvk.
            string certificates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".mono", "httplistener");
            List<string> made = new List<string>();
            // Only files that did not exist before are recorded in made, so the finally block
            // deletes just the copies this test created and leaves existing certificates in place.
            foreach (string name in new[] { "8343.cer", "8343.pvk", "8543.cer", "8543.pvk", "8643.cer", "8643.pvk" })
            {
                string target = Path.Combine(certificates, name);
                if (!File.Exists(target))
                {
                    // Each copy keeps the extension of its source, e.g. 8543.pvk is copied from
                    // 8043.pvk.
                    File.Copy(Path.Combine(certificates, "8043" + Path.GetExtension(name)), target);
                    made.Add(target);
                }
            }
            // With the table gone, the agent has to create it, which is what produces the two
            // printer-table lines asserted below.
            Agent.Sql("DROP TABLE IF EXISTS printers");

            PicServerStandIn pics = new PicServerStandIn(8343, "mivolix", "j2secret", folder);
            PrinterStandIn printer = new PrinterStandIn("127.0.0.30", "UB-E04");
            List<string> lines = new List<string>();
            // Standard output and error arrive on other threads, so both streams append under one
            // lock; a null Data, which comes when a stream closes, is stored as an empty line.
            DataReceivedEventHandler add = (sender, e) =>
            {
                lock (lines)
                {
                    lines.Add(e.Data ?? "");
                }
            };
            // Takes a consistent snapshot of all lines under the same lock.
            Func<string> output = () =>
            {
                lock (lines)
                {
                    return string.Join("\n", lines);
                }
            };
            // The test assembly may run from a shadow copy: the exe is in the application folder.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BriviBex.exe");
            // The quotes keep a base directory with spaces as one argument to mono; the working
            // directory is where the configuration above was written and where the log file is
            // read from later.
            Process agent = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder } };
            agent.OutputDataReceived += add;
            agent.ErrorDataReceived += add;
            try
            {
                pics.Start();
                printer.Start();
                agent.Start();
                agent.BeginOutputReadLine();
                agent.BeginErrorReadLine();
                // Exiting also ends the wait, so a crashing agent fails at once; the next
                // assertion then shows the captured output as its message.
                Agent.WaitUntil(() => agent.HasExited || (output().Contains("Entering main loop") && output().Contains("printer detected: 127.0.0.30")), 90, "the agent's start");
                Assert.False(agent.HasExited, output());
                // Port 8543 is the printer port and answers without credentials; 8643 is the PIC
                // server port and is asked with the configured user and password.
                Assert.Equal(200, Agent.Send("HEAD", "/", null, null, 8543).Status);
                Assert.Equal(200, Agent.Send("HEAD", "/", null, "mivolix:j2secret", 8643).Status);
            }
            finally
            {
                // Kill throws on a process that has already exited, hence the check.
                if (!agent.HasExited)
                {
                    agent.Kill();
                }
                printer.Stop();
                pics.Stop();
                made.ForEach(File.Delete);
            }

            foreach (string line in new[]
            {
                "PICAgentID=J2Agent", "AuthenticationPassword=****",
                "DatabaseConnectString=Server=localhost;Database=BriviBexDB;User ID=root;Password=****;Pooling=false",
                "Printer table doesn't exist. Creating it...", "Creating Printer table - done.",
                "Listening on port: https://+:8543/", "Listening on port: https://+:8643/",
                "Successfully registered agent with ID='J2Agent'", "PIC update (heartbeat) thread is started"
            })
            {
                Assert.Contains(line, output());
            }
            // The configured password must not appear anywhere in the console output, only in
            // masked form.
            Assert.DoesNotContain("j2secret", output());

            JToken registration = Agent.TryJson(pics.GetReceived().First(r => r.Path == "/").Body)["PICAgentRegistration"];
            Assert.Equal("J2Agent", (string)registration["PICAgentID"]);
            Assert.Equal(typeof(Configuration).Assembly.GetName().Version.ToString(), (string)registration["PICAgentSWVersion"]);
            // COUNT(*) may come back as different integer types, so Convert.ToInt64 brings it to a
            // long for the comparison.
            Assert.Equal(1L, Convert.ToInt64(Agent.Sql("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = 'BriviBexDB' AND table_name = 'printers'")));

            // The configuration file is written back whole; the log file has the start lines.
            JObject configuration = JObject.Parse(File.ReadAllText(Path.Combine(folder, "BriviBex_Configuration.json")));
            Assert.Equal("J2Agent", (string)configuration["PICAgentID"]);
            Assert.Equal("j2secret", (string)configuration["AuthenticationPassword"]);
            // MaxConcurrentFirmwareUpdates was not in the written file, so its value shows that
            // defaults are added when the file is written back, while DatabaseConnectString is
            // left out.
            Assert.Equal(5, (int)configuration["MaxConcurrentFirmwareUpdates"]);
            Assert.Null(configuration["DatabaseConnectString"]);
            Assert.Contains("AuthenticationPassword=****", File.ReadAllText(Path.Combine(folder, "BriviBex.log")));
        }

        [Fact]
        public void J2_AConfigurationFileThatDoesNotParseIsKeptAndTheStartStops()
        {
            // The missing comma between the two members makes this JSON invalid.
            string configuration = "{\"PICAgentID\":\"J2Kept\" \"SendStatusPeriod\":5}";
            string output = RunUntilConfigured("j2-bad", configuration, false);
            Assert.Contains("Could not read or create configuration file.", output);
            // The invalid file must be left exactly as written, not replaced with defaults.
            Assert.Equal(configuration, File.ReadAllText(Path.Combine(Agent.Folder, "j2-bad", "BriviBex_Configuration.json")));
        }

        [Fact]
        public void J2_AnEmptyConfigurationFileGivesTheDefaults()
        {
            // An empty file yields the default agent ID in the logged configuration.
            Assert.Contains("PICAgentID=PICAgent1", RunUntilConfigured("j2-empty", "", false));
        }

        [Fact]
        public void J2_StartsWithoutANetworkRoute()
        {
            // A null configuration means no file is written at all.
            Assert.Contains("PICAgentID=PICAgent1", RunUntilConfigured("j2-offline", null, true));
        }

        // Runs the built agent in a folder of its own (in a network namespace with no route when
        // asked) until it exits or has logged its configuration; returns its console output.
        static string RunUntilConfigured(string name, string configuration, bool noRoute)
        {
            Agent.EnterFolder();
            string folder = Path.Combine(Agent.Folder, name);
            Directory.CreateDirectory(folder);
            if (configuration != null)
            {
                File.WriteAllText(Path.Combine(folder, "BriviBex_Configuration.json"), configuration);
            }
            string exe = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BriviBex.exe") + "\"";
            // unshare -n runs mono in a new network namespace, which has only an inactive loopback
            // interface and therefore no route.
            ProcessStartInfo info = noRoute ? new ProcessStartInfo("unshare", "-n mono " + exe) : new ProcessStartInfo("mono", exe);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = folder;
            StringBuilder output = new StringBuilder();
            using (Process agent = new Process { StartInfo = info })
            {
                // Only standard output is redirected here; AppendLine turns the final null Data
                // into a blank line.
                agent.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
                agent.Start();
                agent.BeginOutputReadLine();
                Func<string> text = () => { lock (output) { return output.ToString(); } };
                // Stops at the first configuration line, since these tests need nothing after it.
                Agent.WaitUntil(() => agent.HasExited || text().Contains("PICAgentID="), 60, "the agent's configuration");
                if (!agent.HasExited)
                {
                    agent.Kill();
                }
                // After a kill, WaitForExit also waits for the asynchronous reader to drain, so
                // the returned text is complete.
                agent.WaitForExit();
                return text();
            }
        }
    }
}
