/*
 * Models a networked printer as an abstract base that each model class extends. It holds the
 * printer's identity, status and encrypted credentials, and builds the right model class either
 * from a database row or by asking the printer over ENPC. GET, PUT and POST requests are routed to
 * the model's own read, write and reset methods, or to ESC/POS byte commands that this class sends
 * itself. PUT merges the requested values with the current ones read back from the printer, and
 * POST runs only the first command it is given. Most write, reset and firmware paths record a
 * success or failure tag in PendingOperation, and all firmware updates share one process-wide
 * semaphore that is created on first use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace BriviBex
{
    /// <summary>
    /// Base of the printer model classes: the stored values, the factories, the GET/PUT/POST
    /// commands and the ESC/POS helpers the models share.
    /// </summary>
    public abstract class Printer
    {
        // Firmware updates running at once are limited to Configuration.MaxConcurrentFirmwareUpdates.
        private static SemaphoreSlim s_FirmwareUpdateSlots = null;
        /// <summary>
        /// Guards the lazy creation of s_FirmwareUpdateSlots in DownloadAndUpdateFirmware, so two
        /// threads cannot each create their own semaphore.
        /// </summary>
        private static readonly Object s_FirmwareUpdateLock = new Object();

        /// <summary>
        /// Null until the constructor's first assignment through PrinterStatus; the setter treats
        /// null as "changed".
        /// </summary>
        private PrinterStatus m_PrinterStatus = null;
        /// <summary>
        /// Set to true by a status change and by CopyFrom, and cleared by the database factory and
        /// by outside callers through IsUpdated; it is protected so model classes can set it too.
        /// </summary>
        protected Boolean m_IsUpdated = false;
        protected Boolean m_PrinterIsResetting = false;

        public PrinterGeneralInfo GeneralInfo = new PrinterGeneralInfo();
        /// <summary>
        /// Set only by the status setter, the database factory and CopyFrom; the factory leaves it
        /// at 0 when the stored text does not parse.
        /// </summary>
        public Int64 StatusTimeStamp { get; private set; }      // Unix seconds of the last status change
        /// <summary>
        /// Encrypted with REST.UserNameKey; the constructor sets the default, and the database
        /// factory and CopyFrom replace it with already encrypted text.
        /// </summary>
        public String UserName { get; set; }                    // encrypted
        /// <summary>
        /// Encrypted with REST.PasswordKey; ChangePassword decrypts it with that key to check the
        /// old password.
        /// </summary>
        public String Password { get; set; }                    // encrypted
        /// <summary>
        /// Starts empty and is overwritten by each write, reset or firmware attempt that reaches a
        /// result; this class never clears it.
        /// </summary>
        public String PendingOperation { get; set; } = "";

        /// <summary>
        /// Assigning the status through the property stamps StatusTimeStamp with now and marks the
        /// printer updated, because m_PrinterStatus is still null.
        /// </summary>
        protected Printer(String ipAddress, String printerID, PrinterStatus status)
        {
            this.GeneralInfo.IPAddress = ipAddress;
            this.GeneralInfo.PrinterID = printerID;
            this.PrinterStatus = status;
            // Default credentials from Configuration, stored encrypted just like the ones loaded
            // from the database.
            this.UserName = Mivolix.Encryption.AESEncryption.Encrypt(Configuration.DefaultPrinterUserName, Mivolix.REST.REST.UserNameKey);
            this.Password = Mivolix.Encryption.AESEncryption.Encrypt(Configuration.DefaultPrinterPassword, Mivolix.REST.REST.PasswordKey);
        }

        public PrinterStatus PrinterStatus
        {
            get
            {
                return this.m_PrinterStatus;
            }
            set
            {
                // A first assignment or a different status stamps the time and sets the flag; an
                // equal status leaves both alone, and nothing here clears the flag.
                if (this.m_PrinterStatus == null || this.m_PrinterStatus.IsStatusDifferent(value))
                {
                    this.StatusTimeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    this.m_IsUpdated = true;
                }
                // The new object replaces the old one even when the status is the same, so readers
                // always see the latest instance.
                this.m_PrinterStatus = value;
            }
        }

        /// <summary>
        /// A plain read/write of m_IsUpdated, so callers can clear the flag once they have acted on
        /// a change.
        /// </summary>
        public Boolean IsUpdated
        {
            get
            {
                return this.m_IsUpdated;
            }
            set
            {
                this.m_IsUpdated = value;
            }
        }

        /// <summary>
        /// Each Int32 method returns 0 on success; callers treat any other value as a failure.
        /// </summary>
        public abstract Int32 WritePasswordToPrinter(String newPassword);
        public abstract Int32 ResetPrinter();
        public abstract Int32 FactoryResetPrinter();
        /// <summary>
        /// ReadGeneralInfo, ReadWiredLanSettings and ReadWirelessLanSettings return JSON text,
        /// which GET passes back to the caller as is.
        /// </summary>
        public abstract String ReadGeneralInfo();
        /// <summary>
        /// WriteWiredLan needs this text to parse into an object with a "WiredLan" member;
        /// otherwise the text is quoted in its error message.
        /// </summary>
        public abstract String ReadWiredLanSettings();
        /// <summary>
        /// WriteWirelessLan needs this text to have a "WirelessLan" member in the same way.
        /// </summary>
        public abstract String ReadWirelessLanSettings();
        /// <summary>
        /// Every argument arrives as text produced by ChooseValue, so a field the request leaves
        /// out carries the printer's current value.
        /// </summary>
        public abstract Int32 WriteWiredLanSettingsToPrinter(String ipAddressSettingMethod, String usingAPIPA, String ipAddress, String subnetMask, String gateway, String usingARPPing, String dnsServerSettingMethod, String dnsServerIPAddress1, String dnsServerIPAddress2, String dnsServerIPAddress3);
        public abstract Int32 WriteWirelessLanSettingsToPrinter(String networkMode, String ssid, String adhocChannel, String communicationStandard, String authenticationMethod, String encryptionMethod, String defaultWEPKey, String wepKey1, String wepKey2, String wepKey3, String wepKey4, String presharedKey, String eapMethod, String eapIdentity, String peapPassword, String eapCaCert, String eapClCert, String eapAnonymousIdentity, String ipAddressSettingMethod, String usingAPIPA, String ipAddress, String subnetMask, String gateway, String usingARPPing, String dnsServerSettingMethod, String dnsServerIPAddress1, String dnsServerIPAddress2, String dnsServerIPAddress3);

        // Models that have these override them; the defaults refuse.
        public virtual String ReadCertificateList()
        {
            // Returned unchanged as the GET result for "CertificateList".
            return "Error: this printer model has no certificate list.";
        }

        /// <summary>
        /// Returned unchanged as the POST result of a certificate upload.
        /// </summary>
        protected virtual String SendCertificateToPrinter(MivolixJSONUploadData uploadData)
        {
            return "Error: this printer model does not take certificates.";
        }

        /// <summary>
        /// With false, DownloadAndUpdateFirmware rejects the request before any download or
        /// semaphore wait.
        /// </summary>
        protected virtual Boolean CanDoFirmwareUpdate()
        {
            return false;
        }

        protected virtual Boolean IsFirmwareFileNameOk(String fileName)
        {
            return false;
        }

        /// <summary>
        /// Any nonzero value is reported as a failed update.
        /// </summary>
        protected virtual Int32 UpdateFirmware(PICAgentFile file)
        {
            return -1;
        }

        /// <summary>
        /// Creates the model class for a printer on the network. A missing model, UIB or status is
        /// asked over ENPC. Returns null when the printer does not answer or is not supported.
        /// </summary>
        public static Printer CreateNewPrinter(String ipAddress, String printerID, PrinterStatus status, String printerModel, String uibModel)
        {
            // An ENPC query is opened only when something is missing, and values that were
            // supplied are kept.
            if (String.IsNullOrEmpty(printerModel) || String.IsNullOrEmpty(uibModel) || status == null)
            {
                using (Mivolix.RTSC.ENPC.ENPCQuery query = new Mivolix.RTSC.ENPC.ENPCQuery(ipAddress))
                {
                    if (String.IsNullOrEmpty(printerModel))
                        printerModel = query.QueryPrinterType();

                    if (String.IsNullOrEmpty(uibModel))
                        uibModel = query.QueryUIBModel();

                    if (status == null)
                    {
                        // Only a reply that starts with "0x" is parsed as a status; any other
                        // reply leaves status null.
                        String asbStatus = query.QueryPrinterASBStatus();
                        if (asbStatus.StartsWith("0x"))
                            status = new PrinterStatus(asbStatus);
                    }
                }
            }

            // No status means the printer gave no usable answer; an unsupported model also yields
            // null, from NewPrinterOfModel.
            if (status == null)
                return null;

            return Printer.NewPrinterOfModel(ipAddress, printerID, status, printerModel, uibModel);
        }

        /// <summary>
        /// Creates a printer from a database row (columns in Database.LoadDatabase's order), without
        /// network access. The printer is not marked updated.
        /// </summary>
        public static Printer CreateNewPrinter(String serialNumber, String printerStatus, String printerModel, String uibModel, String printerID, String friendlyName, String macAddressWired, String macAddressWireless, String bluetoothAddress, String ipAddress, String timeStamp, String userName, String password)
        {
            // The stored status text is parsed by PrinterStatus; the constructor's time stamp and
            // updated flag are replaced below.
            Printer printer = Printer.NewPrinterOfModel(ipAddress, printerID, new PrinterStatus(printerStatus), printerModel, uibModel);
            if (printer != null)
            {
                Int64 statusTimeStamp = 0;
                // TryParse sets 0 when the column is empty or not a number, so such rows get time
                // stamp 0.
                Int64.TryParse(timeStamp, out statusTimeStamp);

                printer.GeneralInfo.SerialNumber = serialNumber;
                printer.GeneralInfo.FriendlyName = friendlyName;
                printer.GeneralInfo.MACAddressWired = macAddressWired;
                printer.GeneralInfo.MACAddressWireless = macAddressWireless;
                printer.GeneralInfo.BluetoothAddress = bluetoothAddress;
                printer.StatusTimeStamp = statusTimeStamp;
                // The stored credentials are already encrypted and replace the defaults set by the
                // constructor.
                printer.UserName = userName;
                printer.Password = password;
                // Clears the flag that the constructor's status assignment set, so a printer just
                // loaded from the database does not count as changed.
                printer.m_IsUpdated = false;
            }
            return printer;
        }

        private static Printer NewPrinterOfModel(String ipAddress, String printerID, PrinterStatus status, String printerModel, String uibModel)
        {
            Printer printer = null;

            // The first match wins, so order decides ties. For example, model "TM-T88VI" with UIB
            // "UB-E19" becomes the iHub class, and UIB "UB-E03" with model "TM-T88V-i" becomes the
            // T88V_i class. Pairs that match no test give null.
            if (uibModel == "UB-E19" || printerModel == "TM-T88VI-iHub")
                printer = new PrinterT88VI_iHub(ipAddress, printerID, status);
            else if (printerModel == "TM-T88VI")
                printer = new PrinterT88VI(ipAddress, printerID, status);
            else if (uibModel == "UB-IU-01c" || printerModel == "TM-T88V-i")
                printer = new PrinterT88V_i(ipAddress, printerID, status);
            else if (uibModel == "UB-E03")
                printer = new PrinterUB_E03(ipAddress, printerID, status);
            else if (uibModel == "UB-E04")
                printer = new PrinterUB_E04(ipAddress, printerID, status);

            if (printer != null)
            {
                // Both names are stored as given, even when only one of them picked the class.
                printer.GeneralInfo.PrinterModel = printerModel;
                printer.GeneralInfo.UIBModel = uibModel;
            }
            return printer;
        }

        /// <summary>
        /// Takes over all values of the given printer (general info, status, time stamp,
        /// credentials) and marks this one updated.
        /// </summary>
        public void CopyFrom(Printer printer)
        {
            // Fields are copied one by one into the existing GeneralInfo object. PendingOperation
            // and m_PrinterIsResetting are not copied.
            this.GeneralInfo.PrinterID = printer.GeneralInfo.PrinterID;
            this.GeneralInfo.IPAddress = printer.GeneralInfo.IPAddress;
            this.GeneralInfo.FriendlyName = printer.GeneralInfo.FriendlyName;
            this.GeneralInfo.PrinterModel = printer.GeneralInfo.PrinterModel;
            this.GeneralInfo.UIBModel = printer.GeneralInfo.UIBModel;
            this.GeneralInfo.SerialNumber = printer.GeneralInfo.SerialNumber;
            this.GeneralInfo.FirmwareVersion = printer.GeneralInfo.FirmwareVersion;
            this.GeneralInfo.MACAddressWired = printer.GeneralInfo.MACAddressWired;
            this.GeneralInfo.MACAddressWireless = printer.GeneralInfo.MACAddressWireless;
            this.GeneralInfo.BluetoothAddress = printer.GeneralInfo.BluetoothAddress;
            this.GeneralInfo.LocationName = printer.GeneralInfo.LocationName;
            this.GeneralInfo.AdministratorName = printer.GeneralInfo.AdministratorName;
            this.GeneralInfo.ActiveConnection = printer.GeneralInfo.ActiveConnection;
            this.GeneralInfo.WiFiDongleHardwareVersion = printer.GeneralInfo.WiFiDongleHardwareVersion;
            this.GeneralInfo.WiFiDongleSoftwareVersion = printer.GeneralInfo.WiFiDongleSoftwareVersion;
            // Copied through the field, not the property, so the source's time stamp is kept
            // instead of being set to now.
            this.m_PrinterStatus = printer.m_PrinterStatus;
            this.StatusTimeStamp = printer.StatusTimeStamp;
            this.UserName = printer.UserName;
            this.Password = printer.Password;
            // Marks this printer updated whether or not any value actually differed.
            this.m_IsUpdated = true;
        }

        public String GetSerialNumber()
        {
            // Opens a new ENPC query for each call; the using block disposes it afterwards.
            using (Mivolix.RTSC.ENPC.ENPCQuery query = new Mivolix.RTSC.ENPC.ENPCQuery(this.GeneralInfo.IPAddress))
            {
                return query.QuerySerialNumber();
            }
        }

        /// <summary>
        /// Firmware version by ESC/POS GS I 65: the printer answers 0x5F, the text, NUL.
        /// Returns "" on failure.
        /// </summary>
        protected String GetPackageVersion()
        {
            String version = "";
            // Opens a new ESC/POS connection for each call.
            Mivolix.EscPos.EscPos printer = new Mivolix.EscPos.EscPos(this.GeneralInfo.IPAddress);

            if (printer.openPrinter() == 0)
            {
                byte[] command = { 0x1D, 0x49, 0x41 };
                byte[] reply;
                if (printer.sendData(command) == 0)
                {
                    Int32 length = printer.receiveData(out reply);
                    // The reply needs the 0x5F header plus at least one more byte.
                    if (length > 1 && reply[0] == 0x5F)
                    {
                        // Looks for the NUL from index 1 over the remaining length-1 bytes. For
                        // example, reply 5F 31 2E 30 00 with length 5 gives end 4, and
                        // GetString(reply, 1, 3) returns "1.0". Without a NUL, end is length and
                        // the text runs to the last byte received.
                        Int32 end = Array.IndexOf(reply, (byte)0x00, 1, length - 1);
                        if (end < 0)
                            end = length;

                        version = Encoding.ASCII.GetString(reply, 1, end - 1);
                    }
                }
            }
            // Runs even when openPrinter failed.
            printer.closePrinter();

            // The message contains "Error", so WriteToLogFile logs it at Error level. A NUL
            // straight after 0x5F also ends up here.
            if (version == "")
                this.WriteToLogFile("Error reading the firmware version over ESC/POS.", "None");

            return version;
        }

        /// <summary>
        /// The page's text: tags and line breaks removed, trimmed.
        /// </summary>
        public static String GetErrorMessage(String html)
        {
            // Text is extracted from the HTML first, then newlines are stripped, then the ends are
            // trimmed.
            return Mivolix.Tools.Tools.StripNewlines(Mivolix.Tools.Tools.ExtractTextFromHTML(html)).Trim();
        }

        protected void PrintStartFirmwareUpdateWarning()
        {
            // PrintText encodes as ASCII, so any non-ASCII character in PrinterID prints as '?'.
            this.PrintText("FIRMWARE UPDATE STARTED\nPrinter " + this.GeneralInfo.PrinterID + "\nDo not turn the printer off.\nIt restarts when the update is done.\n");
        }

        protected void PrintEndFirmwareUpdateWarning()
        {
            this.PrintText("FIRMWARE UPDATE COMPLETED\nPrinter " + this.GeneralInfo.PrinterID + "\n");
        }

        protected void PrintFirmwareUpdateError()
        {
            this.PrintText("FIRMWARE UPDATE FAILED\nPrinter " + this.GeneralInfo.PrinterID + "\n");
        }

        // ESC @, the text, feed 5 lines (ESC d 5), partial cut (GS V 1). Returns 0 or -1.
        private Int32 PrintText(String text)
        {
            Mivolix.EscPos.EscPos printer = new Mivolix.EscPos.EscPos(this.GeneralInfo.IPAddress);
            Int32 returnCode = printer.openPrinter();

            if (returnCode == 0)
            {
                // ESC @ resets the printer's modes before the text, so earlier formatting does not
                // carry over.
                List<byte> data = new List<byte> { 0x1B, 0x40 };
                data.AddRange(Encoding.ASCII.GetBytes(text));
                // The 5-line feed moves the text past the cutter before the partial cut.
                data.AddRange(new byte[] { 0x1B, 0x64, 0x05, 0x1D, 0x56, 0x01 });
                // The sendData result becomes the return value; 0 means the bytes were sent.
                returnCode = printer.sendData(data.ToArray());
            }
            // Runs on both paths, including a failed open.
            printer.closePrinter();

            return returnCode;
        }

        public String ProcessGETCommand(String group)
        {
            // Logs every GET, including unknown groups.
            this.WriteToLogFile("GET " + group, "None");

            // Group names match exactly and are case-sensitive.
            switch (group)
            {
                case "General":
                    return this.ReadGeneralInfo();
                case "WiredLan":
                    return this.ReadWiredLanSettings();
                case "WirelessLan":
                    return this.ReadWirelessLanSettings();
                case "CertificateList":
                    return this.ReadCertificateList();
                case "PrinterStatus":
                    return this.PrinterStatus.GetJSONText();
                default:
                    return "Error: unknown value group '" + group + "'.";
            }
        }

        public String ProcessPUTCommand(MivolixJSONPICSPutRequest request)
        {
            // Both request shapes lead to the same ProcessPUT.
            return this.ProcessPUT(request.PrinterSettings, request.WiredLan, request.WirelessLan);
        }

        public String ProcessPUTCommand(MivolixJSONPICSPUTCommand command)
        {
            // This request type spells the wireless member WireLessLan.
            return this.ProcessPUT(command.PrinterSettings, command.WiredLan, command.WireLessLan);
        }

        // Returns "" on success, else the error text. Stops at the first group that fails.
        private String ProcessPUT(MivolixJSONPrinterSettings printerSettings, MivolixJSONWiredLan wiredLan, MivolixJSONWirelessLan wirelessLan)
        {
            String result = "";

            // A request with no groups fails without setting PendingOperation.
            if (printerSettings == null && wiredLan == null && wirelessLan == null)
                return "Error: the request names no settings group.";

            // Groups run in order: printer settings, wired, wireless. A failure skips the groups
            // after it, but the groups already written stay applied.
            if (printerSettings != null)
                result = this.WritePrinterSettings(printerSettings);

            if (result == "" && wiredLan != null)
                result = this.WriteWiredLan(wiredLan);

            if (result == "" && wirelessLan != null)
                result = this.WriteWirelessLan(wirelessLan);

            return result;
        }

        /// <summary>
        /// ESC/POS GS ( E: fn 1 "IN", fn 5 with [a nL nH] per supplied value, fn 2 "OUT" (the
        /// printer restarts). Customized-value numbers a: 5 print density, 6 print speed, 97
        /// multi-tone print density; the other settings have no number and are not sent.
        /// </summary>
        private String WritePrinterSettings(MivolixJSONPrinterSettings settings)
        {
            // Only values whose Available flag is set are encoded.
            List<byte> values = new List<byte>();
            if (settings.PrintDensityAvailable)
                values.AddRange(Printer.CustomizedValue(5, settings.PrintDensity));
            if (settings.PrintSpeedAvailable)
                values.AddRange(Printer.CustomizedValue(6, settings.PrintSpeed));
            if (settings.MultitonePrintDensityAvailable)
                values.AddRange(Printer.CustomizedValue(97, settings.MultitonePrintDensity));

            // Fails without sending anything when none of the three supported values was supplied.
            if (values.Count == 0)
            {
                this.PendingOperation = "WritePrinterSettingsFailed";
                return "Error: none of the supplied printer settings can be written to this printer.";
            }

            this.WriteToLogFile("Writing printer settings to printer", "None");
            // GS ( E with pL=3, pH=0: function 1 followed by "IN" (0x49 0x4E), which starts the
            // settings sequence.
            List<byte> data = new List<byte> { 0x1D, 0x28, 0x45, 0x03, 0x00, 0x01, 0x49, 0x4E };
            // pL/pH count the function byte 5 plus the value bytes. For example, density and speed
            // give 6 value bytes, so the length is 7: pL=7, pH=0.
            data.AddRange(new byte[] { 0x1D, 0x28, 0x45, (byte)((values.Count + 1) % 256), (byte)((values.Count + 1) / 256), 0x05 });
            data.AddRange(values);
            // pL=4 covers function 2 plus "OUT"; this ends the sequence, and the printer restarts.
            data.AddRange(new byte[] { 0x1D, 0x28, 0x45, 0x04, 0x00, 0x02, 0x4F, 0x55, 0x54 });

            Mivolix.EscPos.EscPos printer = new Mivolix.EscPos.EscPos(this.GeneralInfo.IPAddress);
            Int32 returnCode = printer.openPrinter();
            // Data is sent only when the connection opened.
            if (returnCode == 0)
                returnCode = printer.sendData(data.ToArray());
            printer.closePrinter();

            if (returnCode != 0)
            {
                this.PendingOperation = "WritePrinterSettingsFailed";
                return "Error: the printer settings could not be sent to the printer.";
            }

            // Success here means only that the bytes were sent; the printer's restart is not
            // awaited.
            this.PendingOperation = "WritePrinterSettings";
            return "";
        }

        // [a nL nH] with n = value as 16 bits (a negative density becomes 65536 + value).
        private static byte[] CustomizedValue(byte a, Int32 value)
        {
            // Little-endian, low byte first. For example, 3 gives 03 00 and -2 gives FE FF
            // (65534). Any bits above 16 are dropped.
            return new byte[] { a, (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF) };
        }

        private String WriteWiredLan(MivolixJSONWiredLan wiredLan)
        {
            // The current values are read first, because the model's write method takes every
            // field and unspecified fields must keep their current values.
            String current = this.ReadWiredLanSettings();
            // When parsing fails, current holds the model's raw text, which is quoted in the
            // error.
            MivolixJSONWiredLan old = Printer.ReadGroup<MivolixJSONWiredLan>(current, "WiredLan");
            if (old == null)
            {
                this.PendingOperation = "WriteWiredLanSettingsFailed";
                return "Error: could not read the current wired LAN settings: " + current;
            }

            // Each argument is the requested value when its Available flag is set, otherwise the
            // value read back just before.
            Int32 returnCode = this.WriteWiredLanSettingsToPrinter(
                Printer.ChooseValue(wiredLan.IPAddressSettingMethodAvailable, wiredLan.IPAddressSettingMethod, old.IPAddressSettingMethod),
                Printer.ChooseValue(wiredLan.UsingAPIPAAvailable, wiredLan.UsingAPIPA, old.UsingAPIPA),
                Printer.ChooseValue(wiredLan.IPAddressAvailable, wiredLan.IPAddress, old.IPAddress),
                Printer.ChooseValue(wiredLan.SubnetMaskAvailable, wiredLan.SubnetMask, old.SubnetMask),
                Printer.ChooseValue(wiredLan.DefaultGatewayAvailable, wiredLan.DefaultGateway, old.DefaultGateway),
                Printer.ChooseValue(wiredLan.UsingARPPingAvailable, wiredLan.UsingARPPing, old.UsingARPPing),
                Printer.ChooseValue(wiredLan.DNSServerSettingMethodAvailable, wiredLan.DNSServerSettingMethod, old.DNSServerSettingMethod),
                Printer.ChooseValue(wiredLan.DNSServerIPAddress1Available, wiredLan.DNSServerIPAddress1, old.DNSServerIPAddress1),
                Printer.ChooseValue(wiredLan.DNSServerIPAddress2Available, wiredLan.DNSServerIPAddress2, old.DNSServerIPAddress2),
                Printer.ChooseValue(wiredLan.DNSServerIPAddress3Available, wiredLan.DNSServerIPAddress3, old.DNSServerIPAddress3));

            // A failed read or write sets the failure tag; only a return of 0 sets
            // "WriteWiredLanSettings".
            if (returnCode != 0)
            {
                this.PendingOperation = "WriteWiredLanSettingsFailed";
                return "Error: writing the wired LAN settings to the printer failed.";
            }

            this.PendingOperation = "WriteWiredLanSettings";
            return "";
        }

        private String WriteWirelessLan(MivolixJSONWirelessLan wirelessLan)
        {
            // Same merge as WriteWiredLan, with the wireless group's read and write methods.
            String current = this.ReadWirelessLanSettings();
            MivolixJSONWirelessLan old = Printer.ReadGroup<MivolixJSONWirelessLan>(current, "WirelessLan");
            if (old == null)
            {
                this.PendingOperation = "WriteWirelessLanSettingsFailed";
                return "Error: could not read the current wireless LAN settings: " + current;
            }

            // Argument order must match the WriteWirelessLanSettingsToPrinter signature; the first
            // 18 are wireless fields and the rest are IP and DNS fields.
            Int32 returnCode = this.WriteWirelessLanSettingsToPrinter(
                Printer.ChooseValue(wirelessLan.NetworkModeAvailable, wirelessLan.NetworkMode, old.NetworkMode),
                Printer.ChooseValue(wirelessLan.SSIDAvailable, wirelessLan.SSID, old.SSID),
                Printer.ChooseValue(wirelessLan.AdhocChannelAvailable, wirelessLan.AdhocChannel, old.AdhocChannel),
                Printer.ChooseValue(wirelessLan.CommunicationStandardAvailable, wirelessLan.CommunicationStandard, old.CommunicationStandard),
                Printer.ChooseValue(wirelessLan.AuthenticationMethodAvailable, wirelessLan.AuthenticationMethod, old.AuthenticationMethod),
                Printer.ChooseValue(wirelessLan.EncryptionMethodAvailable, wirelessLan.EncryptionMethod, old.EncryptionMethod),
                Printer.ChooseValue(wirelessLan.DefaultWEPKeyAvailable, wirelessLan.DefaultWEPKey, old.DefaultWEPKey),
                Printer.ChooseValue(wirelessLan.WEPKey1Available, wirelessLan.WEPKey1, old.WEPKey1),
                Printer.ChooseValue(wirelessLan.WEPKey2Available, wirelessLan.WEPKey2, old.WEPKey2),
                Printer.ChooseValue(wirelessLan.WEPKey3Available, wirelessLan.WEPKey3, old.WEPKey3),
                Printer.ChooseValue(wirelessLan.WEPKey4Available, wirelessLan.WEPKey4, old.WEPKey4),
                Printer.ChooseValue(wirelessLan.PresharedKeyAvailable, wirelessLan.PresharedKey, old.PresharedKey),
                Printer.ChooseValue(wirelessLan.EapMethodAvailable, wirelessLan.EapMethod, old.EapMethod),
                Printer.ChooseValue(wirelessLan.EapIdentityAvailable, wirelessLan.EapIdentity, old.EapIdentity),
                Printer.ChooseValue(wirelessLan.PeapPasswordAvailable, wirelessLan.PeapPassword, old.PeapPassword),
                Printer.ChooseValue(wirelessLan.EapCaCertAvailable, wirelessLan.EapCaCert, old.EapCaCert),
                Printer.ChooseValue(wirelessLan.EapClCertAvailable, wirelessLan.EapClCert, old.EapClCert),
                Printer.ChooseValue(wirelessLan.EapAnonymousIdentityAvailable, wirelessLan.EapAnonymousIdentity, old.EapAnonymousIdentity),
                Printer.ChooseValue(wirelessLan.IPAddressSettingMethodAvailable, wirelessLan.IPAddressSettingMethod, old.IPAddressSettingMethod),
                Printer.ChooseValue(wirelessLan.UsingAPIPAAvailable, wirelessLan.UsingAPIPA, old.UsingAPIPA),
                Printer.ChooseValue(wirelessLan.IPAddressAvailable, wirelessLan.IPAddress, old.IPAddress),
                Printer.ChooseValue(wirelessLan.SubnetMaskAvailable, wirelessLan.SubnetMask, old.SubnetMask),
                Printer.ChooseValue(wirelessLan.DefaultGatewayAvailable, wirelessLan.DefaultGateway, old.DefaultGateway),
                Printer.ChooseValue(wirelessLan.UsingARPPingAvailable, wirelessLan.UsingARPPing, old.UsingARPPing),
                Printer.ChooseValue(wirelessLan.DNSServerSettingMethodAvailable, wirelessLan.DNSServerSettingMethod, old.DNSServerSettingMethod),
                Printer.ChooseValue(wirelessLan.DNSServerIPAddress1Available, wirelessLan.DNSServerIPAddress1, old.DNSServerIPAddress1),
                Printer.ChooseValue(wirelessLan.DNSServerIPAddress2Available, wirelessLan.DNSServerIPAddress2, old.DNSServerIPAddress2),
                Printer.ChooseValue(wirelessLan.DNSServerIPAddress3Available, wirelessLan.DNSServerIPAddress3, old.DNSServerIPAddress3));

            // The write method's nonzero result is reported without detail.
            if (returnCode != 0)
            {
                this.PendingOperation = "WriteWirelessLanSettingsFailed";
                return "Error: writing the wireless LAN settings to the printer failed.";
            }

            this.PendingOperation = "WriteWirelessLanSettings";
            return "";
        }

        // The group object of a model's read result, e.g. { "WiredLan": {...} }; null when unreadable.
        private static T ReadGroup<T>(String json, String group) where T : class
        {
            try
            {
                // Bad JSON makes Parse throw; a missing group gives a null token, and ToObject
                // then throws. Both cases are caught and return null.
                return JObject.Parse(json)[group].ToObject<T>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The supplied value when available, else the current one, as the model's write methods
        // take it: bools "True"/"False", numbers as digits, null as "".
        private static String ChooseValue<T>(Boolean available, T newValue, T currentValue)
        {
            // Convert.ToString(object) is used for any T, so a null string value becomes "" and is
            // not passed on as null.
            return Convert.ToString(available ? newValue : currentValue);
        }

        public String ProcessPOSTCommand(MivolixJSONPICSCommand command)
        {
            // Both command shapes go through the same ProcessPOST.
            return this.ProcessPOST(command.TestPrint, command.ChangePrinterPassword, command.UploadData, command.SoftReset, command.FactoryReset, command.DeletePrinter, command.RetrieveLogFile);
        }

        public String ProcessPOSTCommand(MivolixJSONPICSPOSTCommand command)
        {
            return this.ProcessPOST(command.TestPrint, command.ChangePrinterPassword, command.UploadData, command.SoftReset, command.FactoryReset, command.DeletePrinter, command.RetrieveLogFile);
        }

        // The first command given, in declared order. Returns a success JSON or an "Error:" text.
        private String ProcessPOST(MivolixJSONTestPrint testPrint, MivolixJSONChangePrinterPassword changePassword, MivolixJSONUploadData uploadData, MivolixJSONSoftReset softReset, MivolixJSONFactoryReset factoryReset, MivolixJSONDeletePrinter deletePrinter, MivolixJSONRetrieveLogFile retrieveLogFile)
        {
            // Commands are checked in the order test print, password, upload, soft reset, factory
            // reset, delete, log file; only the first non-null one runs and the rest are ignored.
            if (testPrint != null)
                return this.TestPrint(testPrint);

            if (changePassword != null)
                return this.ChangePassword(changePassword);

            if (uploadData != null)
            {
                // DataType must match exactly; any other value, including a different case, gives
                // the unknown-type error.
                if (uploadData.DataType == "Certificate")
                {
                    this.WriteToLogFile("Uploading certificate", "None");
                    return this.SendCertificateToPrinter(uploadData);
                }
                if (uploadData.DataType == "FirmwareUpdate")
                    return this.DownloadAndUpdateFirmware(uploadData);

                return "Error: unknown data type '" + uploadData.DataType + "'.";
            }

            if (softReset != null)
            {
                this.WriteToLogFile("Resetting printer", "None");
                // A failed reset returns an error but leaves PendingOperation unchanged.
                if (this.ResetPrinter() != 0)
                    return "Error: resetting the printer failed.";

                // Set only after ResetPrinter returns 0.
                this.PendingOperation = "Reset";
                return Mivolix.JSON.JSONTools.CreateSuccessMessage(true, "The printer has been reset.");
            }

            if (factoryReset != null)
            {
                this.WriteToLogFile("Factory-resetting printer", "None");
                if (this.FactoryResetPrinter() != 0)
                    return "Error: factory-resetting the printer failed.";

                // Set only after FactoryResetPrinter returns 0.
                this.PendingOperation = "FactoryReset";
                return Mivolix.JSON.JSONTools.CreateSuccessMessage(true, "The printer has been reset to factory defaults.");
            }

            if (deletePrinter != null)
            {
                this.WriteToLogFile("Deleting printer", "None");
                // Removes the printer by IP address from the non-intelligent list first, then
                // removes its database row; this object itself is not changed.
                NonIntelligentPrinterProcessing.Instance.DeletePrinter(this.GeneralInfo.IPAddress);
                Database.Instance.DeletePrinter(this);
                return Mivolix.JSON.JSONTools.CreateSuccessMessage(true, "The printer has been deleted.");
            }

            if (retrieveLogFile != null)
                return Mivolix.JSON.JSONTools.CreateSuccessMessage(true, Convert.ToBase64String(Encoding.UTF8.GetBytes(Mivolix.Tools.Tools.GetLastNLines(Mivolix.Logging.LogFile.ReadLogFile(), 100))));

            // Reached only when all seven command parts are null.
            return "Error: CommandUnknown: the request names no printer command.";
        }

        private String TestPrint(MivolixJSONTestPrint testPrint)
        {
            this.WriteToLogFile("Printing test page", "None");
            // TestPrintType only appears in the heading; the page shows the wired MAC address
            // only.
            String text = "TEST PRINT: " + testPrint.TestPrintType + "\n"
                + "Printer ID: " + this.GeneralInfo.PrinterID + "\n"
                + "Name: " + this.GeneralInfo.FriendlyName + "\n"
                + "Model: " + this.GeneralInfo.PrinterModel + " " + this.GeneralInfo.UIBModel + "\n"
                + "Serial number: " + this.GeneralInfo.SerialNumber + "\n"
                + "Firmware: " + this.GeneralInfo.FirmwareVersion + "\n"
                + "IP address: " + this.GeneralInfo.IPAddress + "\n"
                + "MAC address: " + this.GeneralInfo.MACAddressWired + "\n";

            // A send failure returns the error text; PendingOperation is not touched on this path.
            if (this.PrintText(text) != 0)
                return "Error: the test page could not be sent to the printer.";

            return Mivolix.JSON.JSONTools.CreateSuccessMessage(true, "The test page has been printed.");
        }

        private String ChangePassword(MivolixJSONChangePrinterPassword changePassword)
        {
            this.WriteToLogFile("Changing printer password", "None");
            // The old password is compared in plain text with the decrypted stored value.
            if (changePassword.OldPassword != Mivolix.Encryption.AESEncryption.Decrypt(this.Password, Mivolix.REST.REST.PasswordKey))
                return "Error: the old password is not correct.";

            // This method does not change Password itself; it only hands the new password to the
            // model's write.
            if (this.WritePasswordToPrinter(changePassword.NewPassword) != 0)
                return "Error: changing the password on the printer failed.";

            // The database row is refreshed from this object only after the model's write returned
            // 0.
            Database.Instance.UpdatePrinter(this);
            return Mivolix.JSON.JSONTools.CreateSuccessMessage(true, "The printer password has been changed.");
        }

        /// <summary>
        /// Downloads the file named by the URL's last segment (unless it is valid on disk) and
        /// hands it to the model's UpdateFirmware, at most MaxConcurrentFirmwareUpdates at once.
        /// </summary>
        private String DownloadAndUpdateFirmware(MivolixJSONUploadData uploadData)
        {
            // Takes the text after the last '/'. For example, "a/b/fw.bin" gives "fw.bin", and a
            // URL with no '/' is used whole, since -1 + 1 is 0.
            String fileName = uploadData.DataDownloadUrl.Substring(uploadData.DataDownloadUrl.LastIndexOf('/') + 1);
            this.WriteToLogFile("Firmware update with file '" + fileName + "' requested", "None");

            // The model decides both whether it can update at all and whether the file name fits
            // it, before anything is downloaded.
            if (!this.CanDoFirmwareUpdate() || !this.IsFirmwareFileNameOk(fileName))
            {
                this.PendingOperation = "FirmwareUpdateFailed";
                return "Error: the file '" + fileName + "' cannot update the firmware of this printer.";
            }

            // The slot count is read once, on first use; later changes to
            // MaxConcurrentFirmwareUpdates do not resize the semaphore.
            lock (s_FirmwareUpdateLock)
            {
                if (s_FirmwareUpdateSlots == null)
                    s_FirmwareUpdateSlots = new SemaphoreSlim(Configuration.Instance.MaxConcurrentFirmwareUpdates);
            }

            // Blocks the calling thread without a timeout until another update releases a slot.
            s_FirmwareUpdateSlots.Wait();
            try
            {
                PICAgentFile file = new PICAgentFile(fileName);
                // Downloads only when no valid copy is already on disk; a DownloadFile result
                // other than 0 is reported as a download failure.
                if (!file.FileIsValid && file.DownloadFile(uploadData.DataDownloadUrl, uploadData.DownloadUserName, uploadData.DownloadPassword) != 0)
                {
                    this.PendingOperation = "FirmwareDownloadFailed";
                    return "Error: downloading the firmware file failed.";
                }

                // The slot is held for the whole update, not just for the download.
                if (this.UpdateFirmware(file) != 0)
                {
                    this.PendingOperation = "FirmwareUpdateFailed";
                    return "Error: the firmware update failed.";
                }
            }
            finally
            {
                // Released on every path: success, either early return, or an exception.
                s_FirmwareUpdateSlots.Release();
            }

            // Set only after both the download and the update succeeded.
            this.PendingOperation = "FirmwareUpdate";
            return Mivolix.JSON.JSONTools.CreateSuccessMessage(true, "The firmware has been updated.");
        }

        protected void WriteToLogFile(String message, String type)
        {
            String newMessage;

            // A leading "@" marks a detail line and stays in front of the prefix.
            if (message.Substring(0, 1) != "@")
            {
                // Prefixes each line with the printer ID so that lines from several printers in
                // one log can be told apart.
                newMessage = "Printer " + this.GeneralInfo.PrinterID + ": " + message;
            }
            else
            {
                // The "@" moves in front of the prefix, and the original "@" is dropped from the
                // message.
                newMessage = "@Printer " + this.GeneralInfo.PrinterID + ": " + message.Substring(1);
            }

            if (type == "None")
            {
                // With type "None", the level comes from the message text. For example, "Error
                // reading the firmware version..." logs as Error and "GET General" logs as Info.
                // Only the message is searched, so a PrinterID containing "error" does not change
                // the level.
                if (message.IndexOf("error", StringComparison.CurrentCultureIgnoreCase) > -1 || message.IndexOf("exception", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(newMessage, "Error");
                }
                else
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(newMessage, "Info");
                }
            }
            else
            {
                // Any other type is passed to the logger as given.
                Mivolix.Logging.LogFile.WriteToLogFile(newMessage, type);
            }
        }
    }
}
