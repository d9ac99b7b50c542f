/*
 * Runs the built agent executable under mono with the version and help switches, and checks the
 * text each run prints to standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BriviBex.Tests
{
    // J1: the built agent's command line.
    public class CommandLineTests
    {
        static string RunAgent(string arguments)
        {
            // The agent executable is expected in the test assembly's base directory, and each run
            // starts in the temp folder.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BriviBex.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetTempPath()
            };
            using (Process process = Process.Start(info))
            {
                // All output is read before WaitForExit, so the child cannot block on a full
                // output pipe while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void VersionAndHelpArePrinted()
        {
            Assert.Contains("Version: " + typeof(Configuration).Assembly.GetName().Version, RunAgent("-v"));
            string help = RunAgent("-h");
            Assert.Contains("Usage is: BriviBex.exe [options]", help);
            Assert.Contains("-d   detail, write detailed log to console", help);
        }
    }
}
