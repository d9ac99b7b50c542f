using System;

namespace Mivolix.FirmwareUpdate
{
    /// <summary>
    /// Firmware update of a TM-T88VI-iHub: the same upload as the TM-T88VI (RCX model TM_T88VI,
    /// Basic authentication, /webconfig/firmware_update.cgi).
    /// </summary>
    public class FirmwareUpdateT88VI_iHub : FirmwareUpdateT88VI
    {
        public FirmwareUpdateT88VI_iHub(string fileName, RCXFile rcxFile, BriviBex.Printer printer) : base(fileName, rcxFile, printer)
        {
        }

        protected override string LogName
        {
            get { return "FirmwareUpdateT88VI_iHub"; }
        }
    }
}
