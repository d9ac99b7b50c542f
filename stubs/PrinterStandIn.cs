// Stand-in, not the real device: one network receipt printer on its own loopback address, answering
// ENPC on UDP 3289, ESC/POS on TCP 9100 and its web configuration on HTTPS 443. It keeps its state
// and answers from it.
using System.Collections.Generic;
using System.Text;

namespace BriviBex.Stubs
{
    public partial class PrinterStandIn
    {
        public readonly string IP;                 // e.g. 127.0.0.11
        public readonly string Model;              // TM-T88V-i, TM-T88VI, TM-T88VI-iHub, UB-E03, UB-E04
        public readonly ModelPages Pages;
        public string PrinterType = "";            // ENPC printer type
        public string UIBModel = "";               // ENPC interface board model
        public string SerialNumber = "";
        public string MACAddress = "";             // e.g. 00:26:AB:00:00:0B
        public string FirmwareVersion = "";        // GS I 65 answer and web pages
        public string UserName = "mivolix";
        public string Password = "mivolix";
        public uint Asb = 0;                       // automatic status, bytes 15..18 of the ENPC status reply
        public volatile bool Answering = true;     // false: no answer on any port
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();  // web settings by name
        public readonly List<string> Certificates = new List<string>();                       // imported certificates
        public readonly List<byte[]> FirmwareUploads = new List<byte[]>();                     // firmware files received
        public readonly Dictionary<int, int> CustomValues = new Dictionary<int, int>();        // GS ( E fn 5 values by number
        public readonly StringBuilder Printed = new StringBuilder();                          // text printed on port 9100
        public int Restarts = 0;                   // GS ( E fn 2 "OUT" and web resets

        /// <summary>Restores the factory state: credentials, web settings and certificates.</summary>
        public void FactoryReset()
        {
            lock (this)
            {
                UserName = "mivolix";
                Password = "mivolix";
                Values.Clear();
                Certificates.Clear();
                Pages.SetDefaults(this);
                Restarts++;
            }
        }
    }
}
