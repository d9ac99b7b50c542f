/*
 * Carries two arrays of printer records, SetPrinters and AddPrinters. Each entry holds only
 * strings for agent, model, serial, name and IP address, and either array may stay null.
 */
namespace BriviBex
{
    public class MivolixJSONPrinterList
    {
        public MivolixJSONPrinter[] SetPrinters { get; set; }
        public MivolixJSONPrinter[] AddPrinters { get; set; }
    }

    public class MivolixJSONPrinter
    {
        public string PICAgentID { set; get; }
        public string ExtendedModelID { set; get; }
        public string PrinterID { set; get; }
        public string SerialNumber { set; get; }
        public string FriendlyName { set; get; }
        public string PrinterModel { set; get; }
        public string UIBModel { set; get; }
        public string IPAddress { set; get; }
    }
}
