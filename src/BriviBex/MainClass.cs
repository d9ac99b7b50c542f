/*
 * Runs the agent as a console program. It reads command-line flags, routes LogFile messages to the
 * console and raises the thread pool limits. It then brings up the configuration, database, web
 * server, PIC server connector and printer processing singletons in that order, logging a section
 * for each. The configuration has to load first: if it is null, startup stops before anything else
 * is created. The web server's Start runs on a pool thread, and the main thread polls a shared
 * flag that only that work item sets once Start returns; after that the web server and printer
 * processing are stopped in that order.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Mivolix.Logging;

namespace BriviBex
{
    class MainClass
    {
        /// <summary>
        /// Loaded once in Main; a null instance ends startup before any other component is created.
        /// </summary>
        static Configuration m_configuration;
        /// <summary>
        /// Created in Main, started on a pool thread and stopped after the main loop ends.
        /// </summary>
        static WebServer m_webServer;
        /// <summary>
        /// Set only by the web server work item after Start returns; the main loop polls it every 2
        /// seconds.
        /// </summary>
        static bool m_bExitApplication;
        /// <summary>
        /// Set by -s and read by AddLogMessage on every message, so it only decides whether
        /// messages are echoed to the console.
        /// </summary>
        static bool m_bSilent;

        /// <summary>
        /// Flags are read before any logging, so -d can turn on verbose logging first, and -v or -h
        /// can print and return before the log header is written.
        /// </summary>
        public static void Main(string[] args)
        {
            // Any exception during startup or the main loop lands in the catch below, which logs
            // it and returns without calling Stop on components already started.
            try
            {
                // get app version
                Version version = Assembly.GetExecutingAssembly().GetName().Version;


                // get our guid
                GuidAttribute guidAttribute = (GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true)[0];
                // Takes the first GuidAttribute on the assembly; if there is none, the [0] index
                // throws and the outer catch ends Main.
                string sAppID = guidAttribute.Value;

                // defaults
                m_bExitApplication = false;
                m_bSilent = false;

                //Check arguments
                for (int i = 0; i < args.Length; ++i)
                {
                    // Flags are checked in order and unknown ones are skipped; -v and -h return at
                    // once, so later flags have no effect, e.g. '-h -d' prints help and never sets
                    // verbose logging.
                    if (args[i] == "-s")
                    {
                        m_bSilent = true;
                    }
                    else if (args[i] == "-d")
                    {
                        LogFile.LogVerbose = true;
                    }
                    else if (args[i] == "-v")
                    {
                        Console.WriteLine("=======================================================================");
                        Console.WriteLine("            MIVOLIX Printer Information Cloud Service Agent");
                        Console.WriteLine("=======================================================================");
                        Console.WriteLine("Version: " + version.ToString());
                        // Returns before the log delegate is registered and before any log line is
                        // written.
                        return;
                    }
                    else if (args[i] == "-h")
                    {
                        Console.WriteLine("=======================================================================");
                        Console.WriteLine("            MIVOLIX Printer Information Cloud Service Agent");
                        Console.WriteLine("=======================================================================");
                        Console.WriteLine("Usage is: BriviBex.exe [options]");
                        Console.WriteLine("Options:");
                        Console.WriteLine("    -s   silent, no console output");
                        Console.WriteLine("    -d   detail, write detailed log to console");
                        Console.WriteLine("    -v   display version number");
                        Console.WriteLine("    -h   display this help text");
                        return;
                    }
                }

                // initialize log file - always log, but only display messages when not silent
                LogFile.AddLogDelegate(AddLogMessage);
                LogFile.WriteToLogFile(" ", "Info");
                LogFile.WriteToLogFile("=======================================================================", "Info");
                LogFile.WriteToLogFile("            MIVOLIX Printer Information Cloud Service Agent", "Info");
                LogFile.WriteToLogFile("                       Version: " + version.ToString(), "Info");
                LogFile.WriteToLogFile("=======================================================================", "Info");

                // Set thread pool options
                int maxWorker, maxCompletionPort, minWorker, minCompletionPort;
                // Only the completion-port maximum is read back and reused, so SetMaxThreads sets
                // the worker maximum to 300 and leaves the I/O maximum as it was.
                ThreadPool.GetMaxThreads(out maxWorker, out maxCompletionPort);
                ThreadPool.SetMaxThreads(300, maxCompletionPort);
                ThreadPool.GetMinThreads(out minWorker, out minCompletionPort);
                // VMs need much lower thread count
                bool retVal = ThreadPool.SetMinThreads(100, 100);
                if (retVal == false)
                {
                    retVal = ThreadPool.SetMinThreads(70, 70);
                    if (retVal == false)
                    {
                        retVal = ThreadPool.SetMinThreads(50, 50);
                        if (retVal == false)
                        {
                            retVal = ThreadPool.SetMinThreads(20, 20);
                            if (retVal == false)
                            {
                                retVal = ThreadPool.SetMinThreads(10, 10);
                                if (retVal == false)
                                {
                                    retVal = ThreadPool.SetMinThreads(8, 8);
                                    if (retVal == false)
                                    {
                                        retVal = ThreadPool.SetMinThreads(6, 6);
                                        if (retVal == false)
                                        {
                                            retVal = ThreadPool.SetMinThreads(4, 4);
                                            if (retVal == false)
                                            {
                                                LogFile.WriteToLogFile("Setting worker thread count was NOT successful", "Info");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // read config
                m_configuration = Configuration.Instance;
                // A null instance ends Main here, after the log header but before the database,
                // web server or printer processing are reached.
                if (m_configuration == null)
                {
                    LogFile.WriteToLogFile("Could not read or create configuration file.", "Info");
                    return;
                }
                LogFile.WriteToLogFile("Configuration:", "Info");
                LogFile.WriteToLogFile("PICAgentID=" + m_configuration.PICAgentID, "Info");
                LogFile.WriteToLogFile("PICServerURL=" + m_configuration.PICServerURL, "Info");
                LogFile.WriteToLogFile("PortNumberToPICServer=" + m_configuration.PortNumberToPICServer, "Info");
                LogFile.WriteToLogFile("PortNumberFromPICServer=" + m_configuration.PortNumberFromPICServer, "Info");
                LogFile.WriteToLogFile("PortNumberFromPrinter=" + m_configuration.PortNumberFromPrinter, "Info");
                LogFile.WriteToLogFile("SendAgentRegistration=" + m_configuration.SendAgentRegistration.ToString(), "Info");
                LogFile.WriteToLogFile("SendPrinterRegistration=" + m_configuration.SendPrinterRegistration.ToString(), "Info");
                LogFile.WriteToLogFile("SendStatusPeriod=" + m_configuration.SendStatusPeriod, "Info");
                LogFile.WriteToLogFile("AuthenticationUserName=" + m_configuration.AuthenticationUserName, "Info");
                LogFile.WriteToLogFile("AuthenticationPassword=****", "Info");
                LogFile.WriteToLogFile("AllowUnsecurePrinters=" + m_configuration.AllowUnsecurePrinters.ToString(), "Info");
                LogFile.WriteToLogFile("DiscoverPrintersAtStart=" + m_configuration.DiscoverPrintersAtStart.ToString(), "Info");
                LogFile.WriteToLogFile("GetStatusFromPrintersPeriod=" + m_configuration.GetStatusFromPrintersPeriod, "Info");
                LogFile.WriteToLogFile("MaxConcurrentFirmwareUpdates=" + m_configuration.MaxConcurrentFirmwareUpdates, "Info");
                LogFile.WriteToLogFile("UseExternalDatabase=" + m_configuration.UseExternalDatabase.ToString(), "Info");
                // A null connect string is logged as empty. Each password= or pwd= value is
                // matched in any case and masked up to the next ';', keeping the key as written:
                // 'Server=db;Pwd=abc;' becomes 'Server=db;Pwd=****;' and 'PASSWORD =x' becomes
                // 'PASSWORD=****'.
                LogFile.WriteToLogFile("DatabaseConnectString=" + Regex.Replace(m_configuration.DatabaseConnectString ?? "", @"(?i)(password|pwd)\s*=[^;]*", "$1=****"), "Info");
                LogFile.WriteToLogFile("-----------------------------------------------------------------------", "Info");

                LogFile.WriteToLogFile("Application Info:", "Info");
                LogFile.WriteToLogFile("AppID: " + sAppID, "Info");
                LogFile.WriteToLogFile("-----------------------------------------------------------------------", "Info");

                LogFile.WriteToLogFile("System Info:", "Info");
                // Read again after the Set calls above, so the logged numbers are the limits the
                // pool actually took, e.g. a maximum of 300 workers and whichever minimum the
                // fallback chain accepted.
                ThreadPool.GetMaxThreads(out maxWorker, out maxCompletionPort);
                ThreadPool.GetMinThreads(out minWorker, out minCompletionPort);
                LogFile.WriteToLogFile("Thread pool size: " + maxWorker, "Info");
                LogFile.WriteToLogFile("No. of Worker threads: " + minWorker, "Info");
                LogFile.WriteToLogFile("No. of async. I/O threads: " + minCompletionPort, "Info");
                LogFile.WriteToLogFile("-----------------------------------------------------------------------", "Info");

                LogFile.WriteToLogFile("Database:", "Info");
                // The Database singleton is reached here, between its log heading and separator,
                // and before the web server is created.
                Database db = Database.Instance;
                LogFile.WriteToLogFile("-----------------------------------------------------------------------", "Info");

                LogFile.WriteToLogFile("Web Server:", "Info");
                m_webServer = new WebServer();
                // Start runs on a pool worker so the main thread can go on; the exit flag is set
                // only after Start returns, and that is what ends the main loop below.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    m_webServer.Start();
                    m_bExitApplication = true;
                });
                // A fixed 200 ms pause, not a wait for Start to finish, so setup of the PIC server
                // connector below can still overlap Start.
                Thread.Sleep(200);
                LogFile.WriteToLogFile("-----------------------------------------------------------------------", "Info");

                LogFile.WriteToLogFile("PIC Server Connector:", "Info");
                PICServer server = PICServer.Instance;
                LogFile.WriteToLogFile("-----------------------------------------------------------------------", "Info");

                LogFile.WriteToLogFile("Printer Processing:", "Info");
                NonIntelligentPrinterProcessing processing = NonIntelligentPrinterProcessing.Instance;
                // Started here and stopped after the main loop.
                processing.Start();

                LogFile.WriteToLogFile("=======================================================================", "Info");
                LogFile.WriteToLogFile("Entering main loop", "Info");
                // Polls every 2 seconds, so shutdown begins up to 2 seconds after the web server
                // work item sets the flag.
                while (!m_bExitApplication)
                {
                    Thread.Sleep(2000);
                }
                LogFile.WriteToLogFile("=======================================================================", "Info");

                LogFile.WriteToLogFile("Exiting application:", "Info");
                // The web server is stopped first, then printer processing, and Main returns after
                // a fixed 5 second pause.
                m_webServer.Stop();
                processing.Stop();

                Thread.Sleep(5000);
            }
            catch (Exception exc)
            {
                // Only the exception message is logged, not the stack trace.
                LogFile.WriteToLogFile("Exception: " + exc.Message, "Error");
                LogFile.WriteToLogFile("Exiting application.", "Info");
            }
        }

        /// <summary>
        /// Console echo for LogFile messages. Unless silent, it writes each message after the local
        /// time in the current culture's default format, separated by one space.
        /// </summary>
        public static void AddLogMessage(string message)
        {
            if (!m_bSilent)
            {
                string sTime = DateTime.Now.ToString();
                string s = sTime + " " + message;
                Console.WriteLine(s);
            }
        }
    }
}
