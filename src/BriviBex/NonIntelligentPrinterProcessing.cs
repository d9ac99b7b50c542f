/*
 * Keeps a process-wide set of network printers in step with status reports. Detection results
 * start per-address monitoring, and each status report is matched to a stored printer by MAC
 * address or, when the printer does not answer, by IP address. For a known printer the report
 * handler stores the new status, sends a completion message for a pending operation, and raises or
 * clears alerts by comparing the previous and new status flags, posting to every subscriber in the
 * configuration's completion or alert list. An unmatched responder is queried for model data,
 * given derived identifiers and added to the database, optionally only after PICServer
 * registration succeeds. Creating the single instance wires the handlers and starts the detector.
 */
using Mivolix.RTSC.ENPC;
using System;
using System.Net;
using System.Threading;

namespace BriviBex
{
    /// <summary>
    /// Singleton: the constructor is private and Instance creates the object on first use. All
    /// state lives in instance fields, apart from the static logging helper that other classes can
    /// also call.
    /// </summary>
    public class NonIntelligentPrinterProcessing
    {
        /// <summary>
        /// Holds the one instance. It stays null until Instance is first read, and every later read
        /// returns this same object.
        /// </summary>
        private static NonIntelligentPrinterProcessing m_instance = null;

        /// <summary>
        /// Detector whose receiver event hands found addresses to receive. It is started in the
        /// constructor, and a detection pass is requested through Send from Start or
        /// DiscoverPrinters.
        /// </summary>
        private ENPCDetect m_enpcDetect = new ENPCDetect();
        /// <summary>
        /// Monitor that reports status per started address through update, at the Interval set in
        /// the constructor. Addresses are added by receive and ReadPrintersFromDB. They are removed
        /// by DeletePrinter, by the discard paths in update, or all at once by the parameterless
        /// Stop.
        /// </summary>
        private ENPCMonitor m_enpcMonitor = new ENPCMonitor();

        /// <summary>
        /// Shared configuration singleton, captured when the field initializers run. That happens
        /// before the constructor body, which reads the status period from it.
        /// </summary>
        private Configuration m_config = Configuration.Instance;
        /// <summary>
        /// Printer store used for every lookup and write in this class, except SendAllAlerts, which
        /// reads Database.Instance directly.
        /// </summary>
        private Database m_dataBase = Database.Instance;

        /// <summary>
        /// constructor
        /// </summary>
        private NonIntelligentPrinterProcessing()
        {
            // The period is logged in seconds and copied unchanged into the monitor's Interval.
            // For example, 30 logs as "30 sec" and sets Interval to 30.
            WriteToLogFile("Setting status update period to " + m_config.GetStatusFromPrintersPeriod.ToString() + " sec");
            m_enpcMonitor.Interval = m_config.GetStatusFromPrintersPeriod;

            // Both handlers are attached before the detector is started, so a detection result
            // cannot arrive before receive is subscribed. The monitor has no address yet, so
            // update only fires after receive or ReadPrintersFromDB starts one.
            m_enpcMonitor.receiver += update;
            m_enpcDetect.receiver += receive;

            // Only the detector is started here. The monitor gets no address until a detection
            // result or a database load supplies one.
            m_enpcDetect.Start();
        }

        /// <summary>
        /// Creates the instance on the first read, so that first read also subscribes both handlers
        /// and starts the detector.
        /// </summary>
        public static NonIntelligentPrinterProcessing Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new NonIntelligentPrinterProcessing();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// Requests a detection pass only when DiscoverPrintersAtStart is set. Otherwise nothing is
        /// requested here, and stored printers are picked up through ReadPrintersFromDB.
        /// </summary>
        public void Start()
        {
            if (m_config.DiscoverPrintersAtStart)
            {
                WriteToLogFile("Running printer detection...");
                m_enpcDetect.Send();
            }
        }

        /// <summary>
        /// Logs, waits half a second, then calls the monitor's parameterless Stop, the same call
        /// ReadPrintersFromDB uses to clear monitoring. The detector and its handler stay in place,
        /// so a detection result arriving later can still start monitoring again through receive.
        /// </summary>
        public void Stop()
        {
            WriteToLogFile("Stopping printer processing...");
            Thread.Sleep(500);
            m_enpcMonitor.Stop();
        }

        /// <summary>
        /// The action is compared case-sensitively. Only the exact string "Replace" empties the
        /// printer table first; the default "Append" or any other value, such as "replace", keeps
        /// existing rows. Monitoring of known addresses is not stopped, so after a Replace their
        /// next status reports go through update's lookups against the emptied table.
        /// </summary>
        public void DiscoverPrinters(string action = "Append")
        {
            if (action == "Replace")
            {
                m_dataBase.DeleteAllPrinters();
            }
            WriteToLogFile("Running printer detection...");
            m_enpcDetect.Send();
        }

        /// <summary>
        /// Only removes the address from the monitor; no database row is touched here. A string
        /// that IPAddress.Parse rejects, or null, throws, and so can the monitor's Stop. Either way
        /// the empty catch absorbs it and the caller gets no indication.
        /// </summary>
        public void DeletePrinter(string ipAddress)
        {
            try
            {
                IPAddress ip = IPAddress.Parse(ipAddress);
                m_enpcMonitor.Stop(ip);
            }
            catch (Exception)
            {
                //do nothing if exception occurs.
            }
        }

        /// <summary>
        /// Rebuilds monitoring from the database. The parameterless Stop clears the current set
        /// first, so an address that is no longer stored stops reporting, and each stored printer
        /// with a parsable IP is started again.
        /// </summary>
        public void ReadPrintersFromDB()
        {
            m_enpcMonitor.Stop();
            foreach (Printer p in m_dataBase.Printers)
            {
                IPAddress ipAddress = null;
                // TryParse leaves ipAddress null when the stored string does not parse, for
                // example an empty string. Such a printer stays in the database but is not
                // monitored.
                IPAddress.TryParse(p.GeneralInfo.IPAddress, out ipAddress);
                if (ipAddress != null)
                {
                    m_enpcMonitor.Start(ipAddress);
                }
            }
        }

        /// <summary>
        /// Detection handler: each reported address is handed to the monitor, whose reports then
        /// arrive in update. The lock on this instance keeps these Start calls from overlapping if
        /// detection results arrive on several threads.
        /// </summary>
        private void receive(ENPCDetect m, EnpcEventArgs e)
        {
            WriteToLogFile("printer detected: " + e.ip);
            lock (this)
            {
                m_enpcMonitor.Start(e.ip);
            }
        }

        /// <summary>
        /// Monitor handler, run once per status report. It resolves the report to a stored printer,
        /// then either updates that printer and notifies subscribers, or treats the responder as
        /// new and tries to add it. The sender m is used to stop monitoring when a new responder is
        /// discarded.
        /// </summary>
        private void update(ENPCMonitor m, EnpcStatusEventArgs e)
        {
            // ipAddress is the text form of e.ip. It is compared as a string with the stored IP
            // further down, so an unchanged address only matches if the stored value uses the same
            // text form.
            string ipAddress = e.ip.ToString();
            PrinterStatus newStatus = e.status;
            // Stays empty unless the printer answers and reports a MAC; while empty, no MAC lookup
            // is made.
            string macAddress = "";
            Printer printer = null;

            // The status is written through its string conversion. If that text contains "error",
            // WriteToLogFile logs this line at Error level.
            WriteToLogFile("Got status for printer: IP=" + ipAddress + ", Status=" + newStatus);

            // One query object serves every read in this handler, on both the known-printer and
            // new-printer paths. It is disposed when control leaves the using block.
            using (ENPCQuery eq = new ENPCQuery(e.ip))
            {
                // A responsive printer is matched by MAC, so a printer that moved to another IP is
                // still recognised, and the IP comparison further down then records the new
                // address. If the MAC query returns an empty string, printer stays null and the
                // report is handled as a new printer.
                if (!newStatus.IsNoResponse())
                {
                    macAddress = eq.QueryMACAddress();

                    if (macAddress != "")
                    {
                        printer = m_dataBase.GetPrinterByMAC(macAddress);
                    }
                }
                else
                {
                    // A printer that does not answer cannot report its MAC, so the only key left
                    // is the IP the monitor was polling.
                    printer = m_dataBase.GetPrinterByIP(ipAddress);
                }

                if (printer != null)
                {
                    // The previous status is captured before UpdatePrinterStatus, so the alert
                    // comparisons below measure the report against what was stored before it
                    // arrived.
                    PrinterStatus oldPrinterStatus = printer.PrinterStatus;
                    m_dataBase.UpdatePrinterStatus(printer.GeneralInfo.PrinterID, newStatus);

                    // At most one pending operation is reported per status report, chosen by exact
                    // string match in this chain; any other value, including empty, sends nothing.
                    // The report's content is not checked, so even a no-response report triggers
                    // the message. Each branch draws an event ID and builds one message per
                    // subscriber with the serial number and a model label: PrinterModel "A" with
                    // UIBModel "B" gives "A_B".
                    if (printer.PendingOperation == "WritePrinterSettings")
                    {
                        // One event ID is taken per operation notification and reused for every
                        // subscriber in the loop, so all of them receive the same ID for this
                        // message.
                        String nextEventID = m_config.GetNextEventID();
                        // TryEnter does not wait. If another thread holds the subscriber lock, no
                        // message is sent for this operation and PendingOperation is kept, so the
                        // notification goes out at a later status.
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            // The subscriber list is walked while the completion lock is held.
                            // Each post is made inside the loop, so the lock stays held until the
                            // last subscriber's post returns.
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "PUTValuesComplete",
                                        "Info",
                                        "Printer settings have been updated.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            // Releases the lock taken by the successful TryEnter above. This is
                            // reached only when the loop finishes without throwing.
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            // Cleared on the object returned by the lookup, after every subscriber
                            // was posted, so this chain no longer matches that object.
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "WritePrinterSettingsFailed")
                    {
                        // Failure case of the settings write. It uses the same "PUTValuesComplete"
                        // type as the success message, so subscribers tell the outcomes apart by
                        // the "Error" severity and the text.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "PUTValuesComplete",
                                        "Error",
                                        "Printer settings update was unsuccessful.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "WriteWiredLanSettings")
                    {
                        // Wired network write. It is reported under the same "PUTValuesComplete"
                        // type as the printer settings write and differs only in the text.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "PUTValuesComplete",
                                        "Info",
                                        "Wired network settings have been updated.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "WriteWiredLanSettingsFailed")
                    {
                        // Failed wired network write: "Error" severity, with the same event type
                        // as its success case.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "PUTValuesComplete",
                                        "Error",
                                        "Wired network settings update was unsuccessful.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "WriteWirelessLanSettings")
                    {
                        // Wireless network write, again under "PUTValuesComplete" with "Info"
                        // severity; only the text separates it from the wired and printer-settings
                        // cases.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "PUTValuesComplete",
                                        "Info",
                                        "Wireless network settings have been updated.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "WriteWirelessLanSettingsFailed")
                    {
                        // Failed wireless network write: "Error" severity, with the same event
                        // type as its success case.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "PUTValuesComplete",
                                        "Error",
                                        "Wireless network settings update was unsuccessful.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "Reset")
                    {
                        // Reset reports under its own event type "Reset" rather than
                        // "PUTValuesComplete". This chain has no failure string for it.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "Reset",
                                        "Info",
                                        "The printer has been restarted.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "FactoryReset")
                    {
                        // Factory reset also has its own event type and only an "Info" outcome in
                        // this chain.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "FactoryReset",
                                        "Info",
                                        "The printer has been reset to factory-default settings.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "FirmwareUpdate")
                    {
                        // Firmware update success. This and the two failure strings below share
                        // the event type "FirmwareUpdate" and are told apart by severity and text.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "FirmwareUpdate",
                                        "Info",
                                        "The printer firmware update has been completed.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "FirmwareUpdateFailed")
                    {
                        // Failed firmware update: same "FirmwareUpdate" type with "Error"
                        // severity.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "FirmwareUpdate",
                                        "Error",
                                        "The printer firmware update was unsuccessful.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }
                    else if (printer.PendingOperation == "FirmwareDownloadFailed")
                    {
                        // Download failure is reported under the firmware update type as well,
                        // with "Error" severity and a text about the update file.
                        String nextEventID = m_config.GetNextEventID();
                        if (Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                        {
                            foreach (EventSubscriber evsub in m_config.CompletionEventSubscribers)
                            {
                                String jsonEventMessage = Mivolix.JSON.JSONTools.CreateCompletionMessageSOTI(
                                        nextEventID,
                                        evsub.SubscriberUUID,
                                        m_config.PICAgentID,
                                        printer.GeneralInfo.SerialNumber,
                                        printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                        "FirmwareUpdate",
                                        "Error",
                                        "The firmware update file was invalid or could not be downloaded.");

                                Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);


                            }
                            Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                            printer.PendingOperation = "";
                        }
                    }

                    // Alerts are edge-triggered. Nothing is sent when there is no stored previous
                    // status or IsStatusDifferent finds no change, and inside, each condition
                    // sends only when its flag flips. A report that repeats the stored status
                    // sends nothing, while one report can raise several alerts: cover opening and
                    // paper running out together give two messages with two event IDs.
                    if (oldPrinterStatus != null && oldPrinterStatus.IsStatusDifferent(newStatus))
                    {
                        // Raised when the printer stops answering after having answered. The
                        // non-answering printer was found by IP, so this alert only fires while
                        // the stored IP still matches the polled address.
                        if (newStatus.IsNoResponse() && !oldPrinterStatus.IsNoResponse())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            // Alert messages use a separate lock from completion messages. When it
                            // is busy this alert is not sent, and unlike the pending operation,
                            // nothing is kept for a later report.
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "NoResponse",
                                            "Error",
                                            "Printer does not respond");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }



                        }
                        // Cleared counterpart, sent when the printer answers again. The event type
                        // appends " cleared" and the severity stays "Error" like the raising
                        // alert, a pattern every clear message below follows.
                        if (!newStatus.IsNoResponse() && oldPrinterStatus.IsNoResponse())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "NoResponse cleared",
                                            "Error",
                                            "Printer started responding");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }



                        }

                        // Drawer kick pin state uses "Info" severity in both directions, the only
                        // alert pair here that is not an error, warning or critical.
                        if (newStatus.IsDrawerKickHigh() && !oldPrinterStatus.IsDrawerKickHigh())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "DrawerKickPin3High",
                                            "Info",
                                            "Drawer kick pin 3 is high");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }




                        }
                        // Pin dropping low again is sent as "DrawerKickPin3High cleared" with the
                        // same "Info" severity.
                        if (!newStatus.IsDrawerKickHigh() && oldPrinterStatus.IsDrawerKickHigh())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "DrawerKickPin3High cleared",
                                            "Info",
                                            "Drawer kick pin 3 is low");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }



                        }

                        // The online flag works the other way round from the rest: the alert is
                        // raised when IsOnline turns false and cleared when it turns true.
                        if (!newStatus.IsOnline() && oldPrinterStatus.IsOnline())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "PrinterOffline",
                                            "Error",
                                            "Printer is offline");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }
                        }
                        // Printer back online; the clear message keeps the "Error" severity of the
                        // offline alert.
                        if (newStatus.IsOnline() && !oldPrinterStatus.IsOnline())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "PrinterOffline cleared",
                                            "Error",
                                            "Printer is online");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }
                        }
                        // Cover opening is an "Error" alert raised on the false-to-true change of
                        // IsCoverOpen.
                        if (newStatus.IsCoverOpen() && !oldPrinterStatus.IsCoverOpen())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "CoverOpen",
                                            "Error",
                                            "Printer cover is open");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }
                        }
                        // Cover closed again clears the alert with the same severity.
                        if (!newStatus.IsCoverOpen() && oldPrinterStatus.IsCoverOpen())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "CoverOpen cleared",
                                            "Error",
                                            "Printer cover is closed");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }
                        }
                        // Autocutter fault raised on the flag's rising edge.
                        if (newStatus.IsErrAutoCutter() && !oldPrinterStatus.IsErrAutoCutter())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "AutoCutterError",
                                            "Error",
                                            "Autocutter error");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }
                        }
                        // Autocutter fault gone; the clear keeps "Error" severity.
                        if (!newStatus.IsErrAutoCutter() && oldPrinterStatus.IsErrAutoCutter())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "AutoCutterError cleared",
                                            "Error",
                                            "Autocutter error is cleared");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }

                        }
                        // The only "Critical" alert pair, raised when the unrecoverable-error flag
                        // appears.
                        if (newStatus.IsErrUnrecoverable() && !oldPrinterStatus.IsErrUnrecoverable())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "UnrecoverableError",
                                            "Critical",
                                            "Unrecoverable error");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }

                        }
                        // The unrecoverable-error flag went away; the clear message is also sent
                        // as "Critical".
                        if (!newStatus.IsErrUnrecoverable() && oldPrinterStatus.IsErrUnrecoverable())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "UnrecoverableError cleared",
                                            "Critical",
                                            "Unrecoverable error is cleared");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }
                        }
                        // Auto-recoverable error raised as "Error" when its flag turns on.
                        if (newStatus.IsErrAutoRecoverable() && !oldPrinterStatus.IsErrAutoRecoverable())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "AutoRecoverableError",
                                            "Error",
                                            "Auto-recoverable error");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }

                        }
                        // Auto-recoverable error cleared when its flag turns off.
                        if (!newStatus.IsErrAutoRecoverable() && oldPrinterStatus.IsErrAutoRecoverable())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "AutoRecoverableError cleared",
                                            "Error",
                                            "Auto-recoverable error is cleared");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }

                        }





                        // Paper low is raised only while paper is not also out. For example, with
                        // old near-end false and a new report of near-end true and out true, this
                        // test fails on !IsPaperOut and only the PaperOut block below fires.
                        if (newStatus.IsPaperNearEnd() && !newStatus.IsPaperOut() && !oldPrinterStatus.IsPaperNearEnd())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "PaperLow",
                                            "Warning",
                                            "Receipt paper is low");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }

                        }
                        // Cleared whenever the near-end flag drops, regardless of the out flag. It
                        // can therefore be sent after PaperLow was never raised, if near-end had
                        // been set together with out.
                        if (!newStatus.IsPaperNearEnd() && oldPrinterStatus.IsPaperNearEnd())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {

                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "PaperLow cleared",
                                            "Warning",
                                            "Receipt paper is ok");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }

                        }

                        // Paper out raised as "Error" on the rising edge of IsPaperOut,
                        // independent of the near-end flag.
                        if (newStatus.IsPaperOut() && !oldPrinterStatus.IsPaperOut())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "PaperOut",
                                            "Error",
                                            "Receipt paper is out");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }

                        }
                        // Paper out cleared; its text matches the PaperLow clear message, and the
                        // event type distinguishes them.
                        if (!newStatus.IsPaperOut() && oldPrinterStatus.IsPaperOut())
                        {
                            String nextEventID = m_config.GetNextEventID();
                            if (Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                            {
                                foreach (EventSubscriber evsub in m_config.AlertEventSubscribers)
                                {
                                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                            nextEventID,
                                            evsub.SubscriberUUID,
                                            m_config.PICAgentID,
                                            printer.GeneralInfo.SerialNumber,
                                            printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.UIBModel,
                                            "PaperOut cleared",
                                            "Error",
                                            "Receipt paper is ok");

                                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);

                                }
                                Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                            }

                        }


                    }

                    // Runs for every matched printer, answering or not. After a MAC match this
                    // catches a printer that reappeared at another address: the database row gets
                    // the new IP, and if serial and ID are known and registration is enabled, the
                    // printer is registered again. Here the return value of RegisterPrinter is not
                    // checked, unlike in the new-printer path.
                    if (ipAddress != printer.GeneralInfo.IPAddress)
                    {
                        WriteToLogFile("Printer '" + printer.GeneralInfo.PrinterID + "' has new IP address: " + ipAddress);
                        m_dataBase.UpdatePrinterIP(printer.GeneralInfo.PrinterID, ipAddress);
                        if (printer.GeneralInfo.SerialNumber != "" && printer.GeneralInfo.PrinterID != "")
                        {
                            if (m_config.SendPrinterRegistration)
                            {
                                PICServer pic = PICServer.Instance;
                                pic.RegisterPrinter(printer);
                            }
                        }
                    }
                }
                else //printer == null (new printer found?)
                {
                    // Reached when no stored printer matched: a new responder, a responsive
                    // printer whose MAC query returned empty, or a non-answering address with no
                    // stored row.
                    WriteToLogFile("Printer at " + ipAddress + " is a new printer.");

                    string UIBModel = eq.QueryUIBModel();
                    string PrinterType = eq.QueryPrinterType();
                    // UIB model "UB-E19" replaces whatever type the printer reported, and that
                    // replaced type is what CreateNewPrinter receives.
                    if (UIBModel == "UB-E19")
                    {
                        PrinterType = "TM-T88VI-iHub";
                    }

                    macAddress = eq.QueryMACAddress();
                    // CreateNewPrinter receives an empty second argument. A null result is logged
                    // below as an unsupported type, and monitoring of the address is stopped.
                    printer = Printer.CreateNewPrinter(ipAddress, "", newStatus, PrinterType, UIBModel);

                    if (printer != null)
                    {
                        // General info is read from the printer first, because the KDS check and
                        // the identifier fallbacks below all test its fields.
                        printer.ReadGeneralInfo();

                        // A printer with UIB model "UB-IU-01c" and a firmware version containing
                        // "KDS" is logged as unsupported, removed from the monitor and not added
                        // to the database. If the address string does not parse, nothing is
                        // stopped.
                        if (UIBModel == "UB-IU-01c" && printer.GeneralInfo.FirmwareVersion.Contains("KDS"))
                        {
                            IPAddress removeIp;
                            if (IPAddress.TryParse(ipAddress, out removeIp))
                            {
                                WriteToLogFile("This printer is a KDS printer/box. Not supported in this version.", "Error");
                                m_enpcMonitor.Stop(removeIp);
                            }
                        }
                        else
                        {

                            // The identifier fallbacks run in this order because each depends on
                            // the previous one: serial from GetSerialNumber, then ID as
                            // model_serial, then friendly name as the ID. For example, model "A"
                            // with serial "S1" gives PrinterID "A_S1" and, if no name was read,
                            // FriendlyName "A_S1".
                            if (printer.GeneralInfo.SerialNumber == "")
                            {
                                printer.GeneralInfo.SerialNumber = printer.GetSerialNumber();
                            }

                            if (printer.GeneralInfo.PrinterID == "")
                            {
                                printer.GeneralInfo.PrinterID = printer.GeneralInfo.PrinterModel + "_" + printer.GeneralInfo.SerialNumber;
                            }
                            if (printer.GeneralInfo.FriendlyName == "")
                            {
                                printer.GeneralInfo.FriendlyName = printer.GeneralInfo.PrinterID;
                            }

                            // A printer is kept only when it has both a serial number and an ID.
                            if (printer.GeneralInfo.SerialNumber != "" && printer.GeneralInfo.PrinterID != "")
                            {
                                if (m_config.SendPrinterRegistration)
                                {
                                    WriteToLogFile("Auto-registering printer '" + printer.GeneralInfo.PrinterID + "'.");
                                    PICServer pic = PICServer.Instance;
                                    // With registration enabled, the printer is added only when
                                    // RegisterPrinter returns 0. Any other value leaves it out of
                                    // the database while its address stays monitored, unlike the
                                    // discard paths, which call Stop.
                                    int retVal = pic.RegisterPrinter(printer);
                                    if (retVal == 0) //success
                                    {
                                        WriteToLogFile("Adding printer '" + printer.GeneralInfo.PrinterID + "' to database.");
                                        m_dataBase.AddPrinter(printer);
                                    }

                                }
                                else
                                {
                                    // Without registration, the printer is added straight away
                                    // after the identifier fallbacks.
                                    WriteToLogFile("Adding printer '" + printer.GeneralInfo.PrinterID + "' to database.");
                                    m_dataBase.AddPrinter(printer);
                                }

                            }
                            else
                            {
                                // Discarded for missing identifiers. The sender m stops monitoring
                                // using the string form of the address, and the explicit "Error"
                                // type fixes the log level.
                                WriteToLogFile("New printer found but is missing serial number and/or printer ID:  SerialNumber=" + printer.GeneralInfo.SerialNumber + ", PrinterID=" + printer.GeneralInfo.PrinterID + ". Discarding.", "Error");
                                m.Stop(ipAddress);
                            }
                        }
                    }
                    else
                    {
                        // Discarded because CreateNewPrinter returned null. The log line carries
                        // both the queried UIB model and the possibly replaced printer type.
                        WriteToLogFile("New printer found but this type is not supported yet. UIB=" + UIBModel + ", Printer=" + PrinterType + ", IP=" + ipAddress + ". Discarding.", "Error");
                        m.Stop(ipAddress);
                    }
                    printer = null;
                }

            }
            // The leading "@" makes WriteToLogFile keep the marker in front of its prefix. The
            // line is written after the using block has disposed the query, once per report that
            // completes.
            WriteToLogFile("@Thread end-----", "Info");
        }

        /// <summary>
        /// Sends one subscriber a snapshot of the conditions currently set on every stored printer,
        /// one message per active condition. Unlike update, it compares nothing with a previous
        /// status, sends no clear messages, takes neither subscriber lock and posts only to the
        /// given subscriber. A printer with the cover open and paper out therefore yields two
        /// messages.
        /// </summary>
        public void SendAllAlerts(EventSubscriber evsub)
        {
            foreach(Printer p in Database.Instance.Printers)
            {
                // Uses the same type, severity and text as the matching alert in update; the
                // conditions below follow that pattern.
                if(p.PrinterStatus.IsNoResponse())
                {
                    // A fresh event ID is drawn for each message here, whereas update shares one
                    // ID across all subscribers of a single alert.
                    String nextEventID = m_config.GetNextEventID();
                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                                    nextEventID,
                                                    evsub.SubscriberUUID,
                                                    m_config.PICAgentID,
                                                    p.GeneralInfo.SerialNumber,
                                                    p.GeneralInfo.PrinterModel + "_" + p.GeneralInfo.UIBModel,
                                                    "NoResponse",
                                                    "Error",
                                                    "Printer does not respond");

                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                }

                // Drawer kick pin high is included as an "Info" message alongside the error
                // conditions.
                if(p.PrinterStatus.IsDrawerKickHigh())
                {
                    String nextEventID = m_config.GetNextEventID();
                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                                    nextEventID,
                                                    evsub.SubscriberUUID,
                                                    m_config.PICAgentID,
                                                    p.GeneralInfo.SerialNumber,
                                                    p.GeneralInfo.PrinterModel + "_" + p.GeneralInfo.UIBModel,
                                                    "DrawerKickPin3High",
                                                    "Info",
                                                    "Drawer kick pin 3 is high");

                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                }

                // Offline is reported whenever IsOnline is false, independent of the NoResponse
                // check above, so both can be sent for the same printer.
                if(!p.PrinterStatus.IsOnline())
                {
                    String nextEventID = m_config.GetNextEventID();
                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                                    nextEventID,
                                                    evsub.SubscriberUUID,
                                                    m_config.PICAgentID,
                                                    p.GeneralInfo.SerialNumber,
                                                    p.GeneralInfo.PrinterModel + "_" + p.GeneralInfo.UIBModel,
                                                    "PrinterOffline",
                                                    "Error",
                                                    "Printer is offline");

                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                }

                // Cover open is sent for every printer currently reporting it.
                if (p.PrinterStatus.IsCoverOpen())
                {
                    String nextEventID = m_config.GetNextEventID();
                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                                    nextEventID,
                                                    evsub.SubscriberUUID,
                                                    m_config.PICAgentID,
                                                    p.GeneralInfo.SerialNumber,
                                                    p.GeneralInfo.PrinterModel + "_" + p.GeneralInfo.UIBModel,
                                                    "CoverOpen",
                                                    "Error",
                                                    "Printer cover is open");

                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                }

                // Autocutter fault currently set.
                if (p.PrinterStatus.IsErrAutoCutter())
                {
                    String nextEventID = m_config.GetNextEventID();
                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                                    nextEventID,
                                                    evsub.SubscriberUUID,
                                                    m_config.PICAgentID,
                                                    p.GeneralInfo.SerialNumber,
                                                    p.GeneralInfo.PrinterModel + "_" + p.GeneralInfo.UIBModel,
                                                    "AutoCutterError",
                                                    "Error",
                                                    "Autocutter error");

                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                }

                // Unrecoverable error, sent with "Critical" severity as in update.
                if (p.PrinterStatus.IsErrUnrecoverable())
                {
                    String nextEventID = m_config.GetNextEventID();
                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                                    nextEventID,
                                                    evsub.SubscriberUUID,
                                                    m_config.PICAgentID,
                                                    p.GeneralInfo.SerialNumber,
                                                    p.GeneralInfo.PrinterModel + "_" + p.GeneralInfo.UIBModel,
                                                    "UnrecoverableError",
                                                    "Critical",
                                                    "Unrecoverable error");

                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                }

                // Auto-recoverable error currently set.
                if (p.PrinterStatus.IsErrAutoRecoverable())
                {
                    String nextEventID = m_config.GetNextEventID();
                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                                    nextEventID,
                                                    evsub.SubscriberUUID,
                                                    m_config.PICAgentID,
                                                    p.GeneralInfo.SerialNumber,
                                                    p.GeneralInfo.PrinterModel + "_" + p.GeneralInfo.UIBModel,
                                                    "AutoRecoverableError",
                                                    "Error",
                                                    "Auto-recoverable error");

                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                }

                // Same paper rule as update: low is reported only when paper is not also out, so a
                // printer with both flags yields PaperOut alone.
                if (p.PrinterStatus.IsPaperNearEnd() && !p.PrinterStatus.IsPaperOut())
                {
                    String nextEventID = m_config.GetNextEventID();
                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                                    nextEventID,
                                                    evsub.SubscriberUUID,
                                                    m_config.PICAgentID,
                                                    p.GeneralInfo.SerialNumber,
                                                    p.GeneralInfo.PrinterModel + "_" + p.GeneralInfo.UIBModel,
                                                    "PaperLow",
                                                    "Warning",
                                                    "Receipt paper is low");

                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                }

                // Paper out is checked on its own, so it is sent whether or not near-end is also
                // set.
                if (p.PrinterStatus.IsPaperOut())
                {
                    String nextEventID = m_config.GetNextEventID();
                    String jsonEventMessage = Mivolix.JSON.JSONTools.CreateAlertMessageSOTI(
                                                    nextEventID,
                                                    evsub.SubscriberUUID,
                                                    m_config.PICAgentID,
                                                    p.GeneralInfo.SerialNumber,
                                                    p.GeneralInfo.PrinterModel + "_" + p.GeneralInfo.UIBModel,
                                                    "PaperOut",
                                                    "Error",
                                                    "Receipt paper is out");

                    Mivolix.REST.REST.SendToPICServer(Mivolix.REST.REST.HTTPVerbs.POST, evsub.SubscriptionURL, jsonEventMessage, evsub.AccessToken, 60000);
                }







            }
        }

        public static void WriteToLogFile(string message, string type = "None")
        {
            string msg;
            if (message.Substring(0, 1) != "@")
            {
                msg = "PrinterProcessing: " + message;
            }
            else
            {
                // Substring(1) drops only the first character, so the marker appears once, before
                // the tag, and the rest of the message follows unchanged.
                msg = "@PrinterProcessing: " + message.Substring(1);
            }

            // With the default type "None", the level comes from the original message text. A
            // message containing "error" or "exception" in any letter case is logged as "Error",
            // and anything else as "Info".
            if (type == "None")
            {
                // IndexOf with CurrentCultureIgnoreCase matches substrings, so words such as
                // "errors" or "Exceptional", or a status text that contains "Error", also select
                // the Error level.
                if (message.IndexOf("error", StringComparison.CurrentCultureIgnoreCase) > -1 || message.IndexOf("exception", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(msg, "Error");
                }
                else
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(msg, "Info");
                }
            }
            else
            {
                // An explicit type is passed through unchanged, which is how the KDS and discard
                // messages force "Error" and the thread-end marker forces "Info".
                Mivolix.Logging.LogFile.WriteToLogFile(msg, type);
            }

        }
    }
}
