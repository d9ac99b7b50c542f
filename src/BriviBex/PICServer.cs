using System;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Reflection;
using Mivolix.REST;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace BriviBex
{
    public class PICServer
    {
        //************************************************************************/
        // This class runs in its own thread and updates the printer's PIC about the
        // status of the printer and (hence) assessment of the timing of the jobs
        //
        static PICServer m_instance = null;
        /// <summary>
        /// Heartbeat period in seconds, counted by the one-second ticks of the update loop.
        /// </summary>
        int m_StatusSendingPeriod = 0;
        string m_PICSServerAddress = "";        // IP address or URL to PICS server
        bool m_StopFlag = false;					// set to true to stop the update thread
        Configuration m_config = Configuration.Instance;

        //----------------------------------- Constructor  ------------------------------------

        private PICServer()
        {
            m_StatusSendingPeriod = m_config.SendStatusPeriod;
            // The port is appended with a colon, so PICServerURL must not already end in a port or
            // a slash.
            m_PICSServerAddress = m_config.PICServerURL + ":" + m_config.PortNumberToPICServer.ToString();
        }

        //----------------------------------- Destructor  ------------------------------------

        ~PICServer()
        {
            // stop the worker thread
            m_StopFlag = true;
            // Wait for the update thread to exit
            Thread.Sleep(1000);
        }

        //--------------------------------- Singleton properties ------------------------------

        public static PICServer Instance
        {
            // The first caller creates the instance and also registers the agent and starts the
            // heartbeat thread here, so merely reading this property has network side effects.
            get
            {
                // The check and the creation are not locked, so two threads that reach here
                // together can each build an instance and start their own registration and update
                // thread.
                if (m_instance == null)
                {
                    // The constructor is private, so the instance is created from within the class itself
                    m_instance = new PICServer();

                    if (m_instance != null)
                    {
                        // RegisterAgent blocks until the server accepts, so the first read of
                        // Instance can hang for as long as the server is unreachable.
                        if (m_instance.m_config.SendAgentRegistration)
                        {
                            //register agent with the PIC server
                            if (m_instance.RegisterAgent() == 0)
                            {
                                //Now start periodic communication with the PIC server (if agent registration was a success)
                                m_instance.StartUpdateThread();
                            }
                            else
                            {
                                // If something went wrong, do not start update thread (not a lot of point in doing so)
                                WriteToLogFile("Could not communicate with the PIC server or PIC server rejected agent registration. Update thread NOT started!", "Error");
                            }
                        }
                        else
                        {
                            //Now start periodic communication with the PIC server (agent registration is off in the config)
                            m_instance.StartUpdateThread();
                        }
                    }
                }

                return m_instance;
            }
        }

        //-------------------------------------- Registration methods  ----------------------------------------
        /// <summary>
        /// Registers the agent with PIC.
        /// </summary>
        public int RegisterAgent()
        {
            //{"PICAgentRegistration":{"PICAgentID":"0","PICAgentSWVersion":"Ver 3.18.1","IPAddress":"<ipaddress>"}}

            Configuration config = Configuration.Instance;
            // The JSON is built by concatenation with no escaping, so a quote or backslash in any
            // value produces an invalid message.
            string json = "{\"PICAgentRegistration\":{\"PICAgentID\":\"" + config.PICAgentID + "\"" +
                                                    ",\"PICAgentSWVersion\":\"" + Assembly.GetExecutingAssembly().GetName().Version + "\"" +
                                                    ",\"IPAddress\":\"" + config.MyIPAddress + "\"" +
                                                    "}}";
            // This loop exits only on an exact "OK" reply; any other reply or failure is logged
            // and retried every 30 seconds, so the caller blocks until the server accepts.
            while (true)
            {
                // enter an infinite retry mode until success - may need to wait a long time for the PIC server to start
                string response = REST.SendToPICS_Basic(REST.HTTPVerbs.POST, m_PICSServerAddress, json, 60000);
                if (response == "OK")
                {
                    WriteToLogFile($"Successfully registered agent with ID='{config.PICAgentID}'", "Info");
                    break;
                }
                WriteToLogFile($"Error registering agent with ID='{config.PICAgentID}': {response}", "Error");
                Thread.Sleep(30 * 1000);
            }
            // Because of the retry loop above, the only value returned is 0, so the failure branch
            // in Instance is never taken.
            return 0;
        }
        public int RegisterPrinter(Printer printer)
        {
            //{"PrinterRegistration":{"PICAgentID":"0","PrinterID":"","SerialNumber":"23484534","FriendlyName":"My Printer","PrinterModel":"","MACAddress":"B4:69:21:27:01:67","IPAddress":"<ipaddress>"}}

            Configuration config = Configuration.Instance;
            int retval = -1;

            // Values are inserted as JSON strings, so a quote in FriendlyName or another field is
            // escaped.
            string json = "{\"PrinterRegistration\":{\"PICAgentID\":" + JsonConvert.ToString(config.PICAgentID) +
                                                   ",\"PrinterID\":" + JsonConvert.ToString(printer.GeneralInfo.PrinterID) +
                                                   ",\"SerialNumber\":" + JsonConvert.ToString(printer.GeneralInfo.SerialNumber) +
                                                   ",\"FriendlyName\":" + JsonConvert.ToString(printer.GeneralInfo.FriendlyName) +
                                                   ",\"PrinterModel\":" + JsonConvert.ToString(printer.GeneralInfo.PrinterModel) +
                                                   ",\"MACAddress\":" + JsonConvert.ToString(printer.GeneralInfo.MACAddressWired) +
                                                   ",\"IPAddress\":" + JsonConvert.ToString(printer.GeneralInfo.IPAddress) +
                                                   "}}";

            string response = REST.SendToPICS_Basic(REST.HTTPVerbs.POST, m_PICSServerAddress, json, 60000);
            // Only replies that mention ERRORTYPE in any case are parsed; any other reply that is
            // not "OK" goes straight to the failure log below.
            if (response.ToUpper().Contains("ERRORTYPE"))
            {
                // Error condition
                MivolixJSONPICSResponse restResponse = null;
                try
                {
                    restResponse = JsonConvert.DeserializeObject<MivolixJSONPICSResponse>(response);
                    if (restResponse.Error != null)
                    {
                        // On an unknown-agent error, the agent is registered again, which can
                        // block indefinitely, and the printer registration is sent once more; a
                        // second failure is not retried.
                        if (restResponse.Error.ErrorType == "ERR_UNKNOWN_AGENT")
                        {
                            // If PIC doesn't recognize the agent then call RegisterAgent() method to register the agent with PIC
                            RegisterAgent();

                            // Resend the printer registration information
                            response = REST.SendToPICS_Basic(REST.HTTPVerbs.POST, m_PICSServerAddress, json, 60000);
                        }
                    }
                }
                catch (Exception) { }
                finally
                {
                    restResponse = null;
                }
            }
            // Success requires the exact text "OK"; everything else returns -1.
            if (response == "OK")
            {
                WriteToLogFile($"Successfully registered printer {printer.GeneralInfo.FriendlyName}", "Info");
                retval = 0;
            }
            else
            {
                WriteToLogFile($"Error registering printer {printer.GeneralInfo.FriendlyName}: {response}", "Error");
            }

            return retval;
        }

        //-------------------------------------------------- Thread methods --------------------------------------------------

        // Update Thread start method. This thread updates all PICs about the status of all printers
        public int StartUpdateThread()
        {
            Database db = Database.Instance;
            Configuration config = Configuration.Instance;   

            WriteToLogFile("Starting PIC update (heartbeat) thread...");
            ThreadPool.QueueUserWorkItem(new WaitCallback((o) =>
            {
                WriteToLogFile($"PIC update (heartbeat) thread is started. ThreadID={Thread.CurrentThread.ManagedThreadId}");
                int iteration = 0;

                // The loop only checks the flag between one-second sleeps, so a stop takes effect
                // after the current sleep and after any heartbeat round already under way,
                // including its network calls.
                while (m_StopFlag == false)
                {
                    // With SendStatusPeriod = 5, a heartbeat goes out on about every fifth pass of
                    // this one-second loop; a period of 0 or less sends one every second.
                    if (iteration >= m_StatusSendingPeriod)
                    {
                        iteration = 0;

                        // HEARTBEAT message format:
                        //{
                        //"Heartbeat": { “EventUUID” = 1253654, “SubscriberUUID” = “xxxxxxxxxx”, “PICAgentID”=“1253”, 
                        // “Printers”=[ {“SerialNumber”=“Z2345435”, “TimeStamp”=“1213245654”, “PrinterStatus”=“READY”}, {…} ]}
                        //}
                        string statusMsg = "{ \"Heartbeat\":{";
                        // SubscriberUUID holds a marker that is replaced per subscriber before
                        // sending, so the same marker text must not appear anywhere else in the
                        // message.
                        statusMsg += "\"EventUUID\":\"" + config.GetNextEventID() + "\",";
                        statusMsg += "\"SubscriberUUID\":\"xxxxxxxxxx\",";
                        statusMsg += "\"PICAgentID\":\"" + config.PICAgentID + "\",";
                        statusMsg += "\"Printers\":[";
                        // Add printer statuses
                        if (Monitor.TryEnter(Database.s_DatabaseLock, 10 * 1000))
                        {
                            try
                            {
                                // Only printers whose IsUpdated flag is set are included; the
                                // flags are cleared after all subscribers have been sent the
                                // message.
                                foreach (Printer p in db.Printers)  // only add printers that are updated
                                {
                                    if (p.IsUpdated)// if this printer was updated
                                    {
                                        statusMsg += "{\"SerialNumber\":\"" + p.GeneralInfo.SerialNumber + "\",\"TimeStamp\":\"" + p.StatusTimeStamp + "\",\"PrinterStatus\":\"" + p.PrinterStatus.GetSimpleStatus() + "\"},";
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A rethrow here escapes the thread-pool callback, which ends the
                                // heartbeat loop and, under the .NET Framework, terminates the
                                // process.
                                throw ex;
                            }
                            finally
                            {
                                // Make sure you always unlock in the "finally" block
                                Monitor.Exit(Database.s_DatabaseLock);
                            }
                        }

                        // Trim last comma
                        if (statusMsg.Substring(statusMsg.Length - 1, 1) == ",")
                        {
                            // This removes the comma after the last printer entry; if no printer
                            // was added, the last character is '[' and nothing is trimmed.
                            statusMsg = statusMsg.Substring(0, statusMsg.Length - 1);
                        }
                        statusMsg += "]}}";

                        // *************** Now send the heartbeat message to all subscribers & process responses ***************
                        bool sent = false;
                        if (Monitor.TryEnter(Configuration.s_HeartbeatEventSubscribersLock)) // skip this round if the lock is taken
                        {
                            sent = true;
                            // enumerate list of PIC subscribers
                            foreach (EventSubscriber subscriber in m_config.HeartbeatEventSubscribers)
                            {
                                // Subscribers with an empty URL are skipped.
                                if (subscriber.SubscriptionURL != "") // if there is a subscription URL
                                {
                                    string json = statusMsg.Replace("xxxxxxxxxx", subscriber.SubscriberUUID);
                                    WriteToLogFile($"Sending printer status update to subscriber {subscriber.SubscriberUUID} ...");
                                    string response = REST.SendToPICServer(REST.HTTPVerbs.POST, subscriber.SubscriptionURL, json, subscriber.AccessToken, 60000);
                                    // Replies beginning with "Exception" come from transport
                                    // failures and are not parsed; any other reply that is not
                                    // "OK" is treated as an error or a command.
                                    if (response != "OK" && !response.StartsWith("Exception") )
                                    {
                                        // Error condition - find out what the error is - but don't log this to the log file
                                        try
                                        {
                                            MivolixJSONPICSResponse restResponse = JsonConvert.DeserializeObject<MivolixJSONPICSResponse>(response);
                                            // Error type response
                                            if (restResponse.Error != null)
                                            {
                                                if (restResponse.Error.ErrorType == "ERR_UNKNOWN_AGENT")
                                                {
                                                    WriteToLogFile($"Agent ID={config.PICAgentID} is unknown in PIC. Registering this agent...");
                                                    // If we get this error it means that the PIC with which we are communicating has restarted and is not aware of the Agent
                                                    // Call RegisterAgent() to register this Agent with the PIC
                                                    RegisterAgent();
                                                }
                                                else if(restResponse.Error.ErrorType == "ERR_UNKNOWN_PRINTER")
                                                {
                                                    // If we get this error it means that the PIC with which we are communicating has restarted and is not aware of one or more printers
                                                    // We would like to tell PIC about all instances of that printer so let's first get all of the serial numbers of the affected printers
                                                    string[] serialNumbers = restResponse.Error.Description.Split(',');
                                                    // For all the unknown printers in that list ...
                                                    foreach (string sn in serialNumbers)
                                                    {
                                                        WriteToLogFile($"Printer with serial number {sn} unknown in PIC. Registering this printer...");
                                                        // A serial number not found in the database is skipped.
                                                        Printer printer = db.GetPrinter(sn.Trim());
                                                        if (printer != null)
                                                        {
                                                            RegisterPrinter(printer);
                                                        }
                                                    }
                                                }
                                            }
                                            // AgentCommand type response
                                            if (restResponse.AgentCommand != null)
                                            {
                                                string command = restResponse.AgentCommand.Command;
                                                switch (command)
                                                {
                                                    case "ReregisterPrinters":
                                                        WriteToLogFile("Received re-register request: sending registration for all printers in the database...");
                                                        // Instance is already set by the time this thread
                                                        // runs, so this returns the existing object and does
                                                        // not start another update thread.
                                                        PICServer pics = PICServer.Instance;
                                                        // RegisterPrinter is called while the database lock
                                                        // is held and makes a network call of up to 60
                                                        // seconds per printer, so other database users wait
                                                        // for the whole pass.
                                                        if (Monitor.TryEnter(Database.s_DatabaseLock, 10 * 1000))
                                                        {
                                                            try
                                                            {
                                                                foreach (Printer printer in db.Printers)
                                                                {
                                                                    pics.RegisterPrinter(printer);
                                                                    // Pauses 100 ms between printers to space out the
                                                                    // registration requests.
                                                                    Thread.Sleep(100);
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                throw ex;
                                                            }
                                                            finally
                                                            {
                                                                // Make sure you always unlock in the "finally" block
                                                                Monitor.Exit(Database.s_DatabaseLock);
                                                            }
                                                        }
                                                        break;
                                                    case "DiscoverPrinters":
                                                        WriteToLogFile("Received DiscoverPrinters request: Discovering printers...");
                                                        // "Append" is passed unchanged to DiscoverPrinters.
                                                        NonIntelligentPrinterProcessing niPrinters = NonIntelligentPrinterProcessing.Instance;
                                                        niPrinters.DiscoverPrinters("Append");
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                            // REST API GET RESPONSE
                                            if (restResponse.GET != null)
                                            {
                                                string serialNumber = restResponse.GET.SerialNumber;
                                                Printer printer = db.GetPrinter(serialNumber);
                                                if (printer != null)
                                                {
                                                    string valueGroup = restResponse.GET.ValueGroup;
                                                    string responseData = printer.ProcessGETCommand(valueGroup);
                                                    // prefix outgoing array with serial number if not already in the form
                                                    if (responseData != "")
                                                    {
                                                        // Stripping the first and last characters assumes
                                                        // the data ends with '}'; the remaining fields are
                                                        // merged after SerialNumber in one object, for
                                                        // example {"A":1} becomes { "SerialNumber": "X",
                                                        // "A":1 }.
                                                        if (responseData[0] == '{') // remove the outside curly braces, if present
                                                        {
                                                            responseData = responseData.Substring(1, responseData.Length - 2);
                                                        }
                                                        string responseMessage = "{ \"SerialNumber\": \"" + serialNumber + "\", " + responseData + " }";
                                                        REST.SendToPICServer(REST.HTTPVerbs.POST, subscriber.SubscriptionURL, responseMessage, subscriber.AccessToken, 60000);
                                                    }
                                                }
                                            }
                                            // REST API PUT COMMAND
                                            if (restResponse.PUT != null)
                                            {
                                                string serialNumber = restResponse.PUT.SerialNumber;
                                                Printer printer = db.GetPrinter(serialNumber);
                                                if (printer != null)
                                                {
                                                    // Get back PUT COMMAND RESPONSE
                                                    string responseData = printer.ProcessPUTCommand(restResponse.PUT);
                                                    // sending result (command response) back to PIC
                                                    if (responseData != "")
                                                    {
                                                        REST.SendToPICServer(REST.HTTPVerbs.POST, subscriber.SubscriptionURL, responseData, subscriber.AccessToken, 60000);
                                                    }
                                                }
                                            }
                                            // REST API POST COMMAND
                                            if (restResponse.POST != null)
                                            {
                                                string serialNumber = restResponse.POST.SerialNumber;
                                                Printer printer = db.GetPrinter(serialNumber);
                                                if (printer != null)
                                                {
                                                    // Get back POST COMMAND RESPONSE
                                                    string responseData = printer.ProcessPOSTCommand(restResponse.POST);
                                                    // sending result (command response) back to PIC
                                                    if (responseData != "")
                                                    {
                                                        REST.SendToPICServer(REST.HTTPVerbs.POST, subscriber.SubscriptionURL, responseData, subscriber.AccessToken, 60000);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            WriteToLogFile("@Exception: " + ex.Message);
                                        }
                                    }
                                }
                            }
                            // This Exit is not in a finally block, so an exception thrown from the
                            // loop above, such as the rethrow in ReregisterPrinters, leaves the
                            // subscriber lock held.
                            Monitor.Exit(Configuration.s_HeartbeatEventSubscribersLock);
                        }

                        // After sending all updated printer status mark all printers as updated = false
                        // *************** Now we mark all printers as not updated ***************
                        // A skipped round keeps the flags for the next one.
                        if (sent && Monitor.TryEnter(Database.s_DatabaseLock, 10 * 1000))
                        {
                            try
                            {
                                foreach (Printer p in db.Printers)
                                {
                                    // Only a printer whose entry went out as it is now: a status
                                    // change made during the send stays for the next heartbeat.
                                    if (p.IsUpdated && statusMsg.Contains("{\"SerialNumber\":\"" + p.GeneralInfo.SerialNumber + "\",\"TimeStamp\":\"" + p.StatusTimeStamp + "\",\"PrinterStatus\":\"" + p.PrinterStatus.GetSimpleStatus() + "\"}"))
                                    {
                                        p.IsUpdated = false;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                // Make sure you always unlock in the "finally" block
                                Monitor.Exit(Database.s_DatabaseLock);
                            }
                        }
                    }
                    // sleep for 1 second then increment iteration
                    Thread.Sleep(1000);
                    iteration++;
                }
                WriteToLogFile("PIC update thread stopped.");
            }));

            // Give it some time to start
            Thread.Sleep(500);
            return 0;
        }

        //---------------------------------- Log file  methods ---------------------------

        // logging method that pre-pends a tag to message before writing to log
        public static void WriteToLogFile(string message, string type = "None")
        {
            // A leading "@" is kept in front of the tag, for example "@x" becomes
            // "@PICServerConnector: x". An empty message throws here.
            if (message.Substring(0, 1) != "@")
            {
                message = "PICServerConnector: " + message;
            }
            else
            {
                message = "@PICServerConnector: " + message.Substring(1);
            }
            // Overloaded log file writer that uses "None" as default type
            if (type == "None")
            {
                // If the "message" contains the word "error" or "exception" then use "Error" type with logger
                if (message.IndexOf("error", StringComparison.CurrentCultureIgnoreCase) > -1 || message.IndexOf("exception", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(message, "Error");
                }
                else
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(message, "Info");
                }
            }
            else
            {
                Mivolix.Logging.LogFile.WriteToLogFile(message, type);
            }
        }
    }
}
