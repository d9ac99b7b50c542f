/*
 * Models a response that may carry an error, an agent command, or GET, PUT or POST commands
 * addressed to a printer by serial number. Each part is an independent, possibly null reference.
 */
namespace BriviBex
{
    public class MivolixJSONPICSResponse
    {
        public MivolixJSONError Error { get; set; }
        public MivolixJSONPICSAgentCommand AgentCommand { get; set; }
        public MivolixJSONPICSGETCommand GET { get; set; }
        public MivolixJSONPICSPUTCommand PUT { get; set; }
        public MivolixJSONPICSPOSTCommand POST { get; set; }
    }

    public class MivolixJSONError
    {
        public string ErrorType { get; set; }
        public string Description { get; set; }
    }

    public class MivolixJSONPICSAgentCommand
    {
        public string AgentID { get; set; }
        public string Command { get; set; }
    }

    public class MivolixJSONPICSGETCommand
    {
        public string SerialNumber { get; set; }
        public string ValueGroup { get; set; }
    }

    /// <summary>
    /// Reuses the settings classes whose Available flags record which fields were assigned. The
    /// wireless member is spelled WireLessLan here, while MivolixJSONPICSPutRequest uses
    /// WirelessLan, so name-based mapping must use this spelling for this class.
    /// </summary>
    public class MivolixJSONPICSPUTCommand
    {
        public string SerialNumber { get; set; }
        public MivolixJSONPrinterSettings PrinterSettings { get; set; }
        public MivolixJSONWiredLan WiredLan { get; set; }
        public MivolixJSONWirelessLan WireLessLan { get; set; }
    }

    /// <summary>
    /// Shares the command classes of MivolixJSONPICSCommand but lacks DiscoverPrinters,
    /// RegisterAllPrinters, Subscribe and UnSubscribe.
    /// </summary>
    public class MivolixJSONPICSPOSTCommand
    {
        public string SerialNumber { get; set; }
        public MivolixJSONTestPrint TestPrint { get; set; }
        public MivolixJSONChangePrinterPassword ChangePrinterPassword { get; set; }
        public MivolixJSONUploadData UploadData { get; set; }
        public MivolixJSONSoftReset SoftReset { get; set; }
        public MivolixJSONFactoryReset FactoryReset { get; set; }
        public MivolixJSONDeletePrinter DeletePrinter { get; set; }
        public MivolixJSONRetrieveLogFile RetrieveLogFile { get; set; }
    }
}
