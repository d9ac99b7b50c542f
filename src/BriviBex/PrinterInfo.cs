using System.Reflection;

using Newtonsoft.Json;

using Mivolix.Logging;

namespace BriviBex
{
    // --------------------------------------------------------------------------------------------------
    // PrinterInfo : base class for all subsequent classes
    // --------------------------------------------------------------------------------------------------
    public abstract class PrinterInfo
    {
        public PrinterInfo()
        {
        }
        /// <summary>
        /// Newtonsoft serializes public fields as well as properties, so every PrinterGeneralInfo
        /// field appears in the output.
        /// </summary>
        public string ToJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
        /// <summary>
        /// The public fields are listed, via GetFields, since PrinterGeneralInfo keeps its data in
        /// public fields.
        /// </summary>
        public override string ToString()
        {
            string asciiStr = "";
            foreach (FieldInfo field in this.GetType().GetFields())
            {
                // Each entry ends in a newline, and null values print as nothing after the "=".
                asciiStr += string.Format("{0}={1}\n", field.Name, field.GetValue(this));
            }
            return asciiStr;
        }
    }


    // --------------------------------------------------------------------------------------------------
    // PrinterGeneralInfo
    // --------------------------------------------------------------------------------------------------
    public class PrinterGeneralInfo : PrinterInfo
    {
        // members
        public string PrinterID = "";                // Printer ID
        public string IPAddress = "";                // IP address
        public string FriendlyName = "";             // Friendly name for the printer
        public string PrinterModel = "";             // Printer model, e.g TM-m30
        public string UIBModel = "";                 // UIB, e.g TU-L511AA
        public string SerialNumber = "";             // Printer Serial Number
        public string FirmwareVersion = "";          // Printer firmware version number, e.g. 1.03
        public string MACAddressWired = "";          // MAC address (wired)
        public string MACAddressWireless = "";       // MAC address (wireless)
        public string BluetoothAddress = "";         // MAC address (bluetooth)

        public string LocationName = "";             // Location where the printer is installed, (M30 only)
        public string AdministratorName = "";        // Printer administrator name, (M30 only)

        public string ActiveConnection = "";         // Wired, wifi2.4G, wifi5G, iBeacon

        public string WiFiDongleHardwareVersion = "";   // wifi module version
        public string WiFiDongleSoftwareVersion = "";   // wifi firmware version

        // ctor
        public PrinterGeneralInfo()
        {
        }
    }

}
