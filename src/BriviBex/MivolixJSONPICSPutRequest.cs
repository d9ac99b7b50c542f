/*
 * Bundles optional printer, wired LAN and wireless LAN settings objects into one request body.
 */
namespace BriviBex
{
    public class MivolixJSONPICSPutRequest
    {
        public MivolixJSONPrinterSettings PrinterSettings { get; set; }
        public MivolixJSONWiredLan WiredLan { get; set; }
        public MivolixJSONWirelessLan WirelessLan { get; set; }
    }
}
