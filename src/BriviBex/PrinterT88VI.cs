/*
 * Manages one network printer model through its built-in web configuration pages and a raw command
 * connection. Read methods fetch HTML pages from the printer, pick values out with substring
 * helpers and assemble JSON text for the caller. Write methods build query strings for the
 * printer's CGI endpoints and judge success by searching the reply for words such as "OK" or
 * "failed". Every HTTP call authenticates with UserName and Password using Basic; this code keeps
 * Password encrypted and decrypts it only to send the old password. The wired and wireless write
 * methods run every step in order and call ResetPrinter only when all steps return 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BriviBex
{
    /// <summary>
    /// Printer-specific overrides of the base Printer hooks. State is shared through inherited
    /// members: GeneralInfo supplies the address and identity values, and Password, m_IsUpdated and
    /// m_PrinterIsResetting are read and changed here.
    /// </summary>
    public sealed class PrinterT88VI : Printer
    {
        /// <summary>
        /// All state is handed to the base constructor. Nothing printer-specific is set up here.
        /// </summary>
        public PrinterT88VI(string ipAddress, string printerID, PrinterStatus status) : base(ipAddress, printerID, status)
        {
        }

        /// <summary>
        /// Changes the login password on the printer and returns 0 on success or -1 otherwise. The
        /// request is itself authenticated with the old Password, so the stored value must still
        /// match the printer when this is called. On success the new password replaces the stored
        /// one, and later requests use it.
        /// </summary>
        public override int WritePasswordToPrinter(string newPassword)
        {
            int result = -1;
            // The old password is recovered by decrypting the stored value. The new password goes
            // into both W_TN2 and W_TN3. Each value passes through EncodeQueryValue, so a password
            // containing & or = cannot split or add query parameters.
            string parameters = "W_TN1=" + EncodeQueryValue(Mivolix.Encryption.AESEncryption.Decrypt(Password, Mivolix.REST.REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256)) + "&W_TN2=" + EncodeQueryValue(newPassword) + "&W_TN3=" + EncodeQueryValue(newPassword);
            string response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/change_pas.cgi?" + parameters, "", UserName, Password, "Basic", 60000);
            // The check is a case-sensitive substring search, so any reply that contains "OK"
            // anywhere counts as success.
            if (response.IndexOf("OK") > -1)
            {
                WriteToLogFile("Password change was successful.", "None");
                // The encryption arguments must match those used for decryption above. Otherwise
                // the next password change, or any other code that decrypts Password, could not
                // recover it.
                Password = Mivolix.Encryption.AESEncryption.Encrypt(newPassword, Mivolix.REST.REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);
                // m_IsUpdated is set only on this success path. A failed change leaves it
                // untouched.
                m_IsUpdated = true;
                result = 0;
            }
            else
            {
                // The raw reply goes into the log. The stored Password is left unchanged, so it
                // still holds the old value.
                WriteToLogFile("Error changing the password: " + response, "None");
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Uploads a PKCS#12 certificate as a hand-built multipart/form-data body and returns the
        /// printer's reply text, or "Error" when the type is refused. Info1 holds the file type,
        /// Info2 the file name sent in the part header, Info3 the W_CI3 field value, and Base64Data
        /// the certificate bytes.
        /// </summary>
        protected override string SendCertificateToPrinter(MivolixJSONUploadData uploadData)
        {
            // The comparison is case-insensitive through ToLower, so "PFX" and "P12" are accepted.
            // A null Info1 throws before any logging.
            if (uploadData.Info1.ToLower() != "pfx" && uploadData.Info1.ToLower() != "p12")
            {
                WriteToLogFile("Certificate type '" + uploadData.Info1 + "' not supported", "Error");
                return "Error";
            }

            WriteToLogFile("Sending certificate to printer", "None");
            // Convert.FromBase64String throws a FormatException on malformed input and an
            // ArgumentNullException on null. Either one ends the upload before anything is sent.
            byte[] certificateData = Convert.FromBase64String(uploadData.Base64Data);
            // Multipart delimiter lines are "--" followed by the boundary. That is why
            // boundaryLine has two more leading dashes than the boundary value passed to the
            // sender.
            string boundaryLine = "------WebKitFormBoundarya7PmyBwRrFzD1Vid";
            string boundary = "----WebKitFormBoundarya7PmyBwRrFzD1Vid";
            // Multipart headers and delimiters need CRLF line ends. A bare "\n" here would break
            // the part structure.
            string newLine = "\r\n";

            // The header holds the W_CI1 text field with value "1", then the file part's headers.
            // It ends with a blank line, so the certificate bytes follow straight after it.
            string text = boundaryLine + newLine;
            text = text + "Content-Disposition: form-data; name=\"W_CI1\"" + newLine + newLine;
            text = text + "1" + newLine;
            text = text + boundaryLine + newLine;
            // Info2 is inserted into the filename attribute as it is, without escaping quotes.
            text = text + "Content-Disposition: form-data; name=\"W_CI2\"; filename=\"" + uploadData.Info2 + "\"" + newLine;
            text = text + "Content-Type: application/x-pkcs12" + newLine + newLine;
            // The text parts are encoded as UTF-8. The certificate stays raw binary and is never
            // passed through a string, which keeps its bytes intact.
            byte[] header = Encoding.UTF8.GetBytes(text);

            // The leading CRLF ends the binary file part before the next delimiter. The last
            // delimiter carries a trailing "--", which marks the end of the body.
            text = newLine + boundaryLine + newLine;
            text = text + "Content-Disposition: form-data; name=\"W_CI3\"" + newLine + newLine;
            text = text + uploadData.Info3 + newLine;
            text = text + boundaryLine + "--" + newLine;
            byte[] footer = Encoding.UTF8.GetBytes(text);

            // The body is header, certificate and footer placed back to back. For example, with a
            // 200-byte header, a 1500-byte certificate and a 150-byte footer, the certificate is
            // copied at offset 200, the footer at 1700, and the body is 1850 bytes long.
            byte[] body = new byte[header.Length + certificateData.Length + footer.Length];
            Array.Copy(header, 0, body, 0, header.Length);
            Array.Copy(certificateData, 0, body, header.Length, certificateData.Length);
            Array.Copy(footer, 0, body, header.Length + certificateData.Length, footer.Length);

            // The timeout argument here is 10000, smaller than the 60000 used by the other
            // requests in this class.
            return Mivolix.REST.REST.SendToPrinterBinary(GeneralInfo.IPAddress + "/webconfig/cert_import.cgi", body, boundary, UserName, Password, "Basic", 10000);
        }

        /// <summary>
        /// Returns true unconditionally, so the base class always treats this model as able to
        /// update its firmware.
        /// </summary>
        protected override bool CanDoFirmwareUpdate()
        {
            return true;
        }

        /// <summary>
        /// The match is case-sensitive, so "update.rcx" passes and "UPDATE.RCX" is rejected. A null
        /// name throws.
        /// </summary>
        protected override bool IsFirmwareFileNameOk(string fileName)
        {
            return fileName.EndsWith(".rcx");
        }

        /// <summary>
        /// Runs a firmware update through the dedicated update helper and returns 0 on success or
        /// -1 on failure. The file's data is checked first; only valid data is flashed, with a
        /// printed warning before the flash and an end notice or error page after it. The helper is
        /// cleaned up on every path, including rejected data.
        /// </summary>
        protected override int UpdateFirmware(PICAgentFile file)
        {
            int result = -1;
            Mivolix.FirmwareUpdate.FirmwareUpdateT88VI firmwareUpdate = new Mivolix.FirmwareUpdate.FirmwareUpdateT88VI(file.FileName, file.RCXFile, this);
            // If the data is rejected, nothing is printed and the update is never started.
            if (firmwareUpdate.IsDataValid())
            {
                PrintStartFirmwareUpdateWarning();
                result = firmwareUpdate.UpdateFirmware();
                // Thread.Sleep blocks the calling thread for 180000 ms, which is three minutes.
                // The wait runs after every attempt, before the result is checked, so even a
                // failed update takes the full time.
                Thread.Sleep(180000);
                if (result == 0)
                {
                    WriteToLogFile("Firmware update completed successfully.", "None");
                    PrintEndFirmwareUpdateWarning();
                    result = 0;
                }
                else
                {
                    WriteToLogFile("Firmware update not successful!", "None");
                    PrintFirmwareUpdateError();
                    // Any non-zero code from the helper is reported to the caller as -1.
                    result = -1;
                }
            }
            else
            {
                WriteToLogFile("Firmware update not successful! Firmware update file is not for this printer type.", "None");
                result = -1;
            }
            WriteToLogFile("Cleaning up FirmwareUpdateT88VI object", "None");
            // CleanUp also runs when IsDataValid failed. After it, the reference is dropped and
            // GC.Collect forces a full collection before returning.
            firmwareUpdate.CleanUp();
            firmwareUpdate = null;
            GC.Collect();
            return result;
        }

        /// <summary>
        /// Opens a raw connection to the printer's address, sends two fixed command sequences and
        /// closes the connection. Returns 0 when all of this completes without throwing. Any
        /// exception is caught and turned into -1 with no logging.
        /// </summary>
        public override int ResetPrinter()
        {
            int result = -1;
            try
            {
                Mivolix.EscPos.EscPos escPos = new Mivolix.EscPos.EscPos(GeneralInfo.IPAddress);
                escPos.openPrinter();
                // The two byte sequences are sent exactly as written, in this order.
                byte[] enterCommand = new byte[] { 29, 40, 69, 3, 0, 1, 73, 78 };
                escPos.sendData(enterCommand);
                // A 100 ms pause separates the two commands.
                Thread.Sleep(100);
                byte[] exitCommand = new byte[] { 29, 40, 69, 4, 0, 2, 79, 85, 84 };
                escPos.sendData(exitCommand);
                escPos.closePrinter();
                result = 0;
            }
            catch
            {
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Sets the printer's password to a fixed value, saves that credential, then requests a
        /// factory reset and always returns 0. m_PrinterIsResetting stops overlapping calls: a call
        /// that arrives while a reset is in progress logs a message and returns 0 at once.
        /// </summary>
        public override int FactoryResetPrinter()
        {
            if (m_PrinterIsResetting)
            {
                WriteToLogFile("Factory-reset is already running. Ignoring this one.", "None");
                return 0;
            }

            m_PrinterIsResetting = true;
            // If the password change fails, the reset request below is still sent, using the
            // stored Password, which then still holds the old value.
            if (WritePasswordToPrinter("mivolix") == 0)
            {
                // After a successful change, Password holds the encrypted fixed value.
                // Database.Instance.UpdatePrinter is then called with this printer object, so the
                // saved record can carry the credential that will work after the reset.
                Password = Mivolix.Encryption.AESEncryption.Encrypt("mivolix", Mivolix.REST.REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);
                Database.Instance.UpdatePrinter(this);
            }
            // The reply from factory_reset.cgi is not examined. The reset is logged as done and 0
            // is returned whatever the printer answered.
            Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/factory_reset.cgi", "", UserName, Password, "Basic", 60000);
            WriteToLogFile("Factory-reset done.", "None");
            m_PrinterIsResetting = false;
            return 0;
        }

        /// <summary>
        /// Reads the status page, fills the GeneralInfo fields and returns them as a JSON object
        /// under "General". If the page is missing or reports an error or time-out, a string
        /// starting with "Error:" is returned and GeneralInfo is left unchanged.
        /// </summary>
        public override string ReadGeneralInfo()
        {
            WriteToLogFile("Reading general info from printer", "None");
            string response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/istatus.htm", "", UserName, Password, "Basic", 60000);
            if (string.IsNullOrEmpty(response))
            {
                WriteToLogFile("ReadGeneralInfo: Response is null or empty", "None");
                return "Error: no response.";
            }
            // Only an "Error" that starts within the first 100 characters counts, matched
            // case-insensitively. For example, "Error" at index 40 fails the read, while "Error"
            // at index 500 inside the page body does not. The other read methods reject "Error" at
            // any position.
            if (response.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1 && response.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) < 100)
            {
                WriteToLogFile("ReadGeneralInfo: " + response, "None");
                return "Error: " + response;
            }
            // This time-out test runs only after the "Error" test has passed.
            if (response.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadGeneralInfo - " + response, "None");
                return "Error: time out";
            }

            // Only an empty name is replaced by PrinterID. A null FriendlyName is kept as it is.
            if (GeneralInfo.FriendlyName == "")
            {
                GeneralInfo.FriendlyName = GeneralInfo.PrinterID;
            }
            // An empty serial number from GetSerialNumber leaves the previously stored
            // SerialNumber in place.
            string serialNumber = GetSerialNumber();
            if (serialNumber != "")
            {
                GeneralInfo.SerialNumber = serialNumber;
            }
            // Each value is looked up by the label text shown on the page, then cut out between
            // the given start and end markers.
            GeneralInfo.MACAddressWired = Mivolix.Tools.Tools.GetSubString(response, "MAC Address", "white-space\">", "</div>");
            // This status page is read as a wired-only source. The wireless and Bluetooth
            // addresses are set to "n/a" and ActiveConnection is always "Wired".
            GeneralInfo.MACAddressWireless = "n/a";
            GeneralInfo.BluetoothAddress = "n/a";
            // The firmware version comes from GetPackageVersion, not from this page.
            GeneralInfo.FirmwareVersion = GetPackageVersion();
            GeneralInfo.LocationName = Mivolix.Tools.Tools.GetSubString(response, "Location", "white-space\">", "</div>");
            GeneralInfo.AdministratorName = Mivolix.Tools.Tools.GetSubString(response, "Administrator Name", "white-space\">", "</div>");
            GeneralInfo.ActiveConnection = "Wired";

            // The JSON is built by string concatenation. The friendly name, location and
            // administrator name are written through JsonConvert.ToString, so a quote or backslash
            // in them is escaped.
            return "{ \"General\": { \"FriendlyName\": " + JsonConvert.ToString(GeneralInfo.FriendlyName) + ", \"PrinterModel\": \"" + GeneralInfo.PrinterModel + "\", \"UIBModel\": \"" + GeneralInfo.UIBModel + "\", \"SerialNumber\": \"" + GeneralInfo.SerialNumber + "\", \"FirmwareVersion\": \"" + GeneralInfo.FirmwareVersion + "\", \"MACAddressWired\": \"" + GeneralInfo.MACAddressWired + "\", \"MACAddressWireless\": \"" + GeneralInfo.MACAddressWireless + "\", \"BluetoothAddress\": \"" + GeneralInfo.BluetoothAddress + "\", \"LocationName\": " + JsonConvert.ToString(GeneralInfo.LocationName) + ", \"AdministratorName\": " + JsonConvert.ToString(GeneralInfo.AdministratorName) + ", \"ActiveConnection\": \"" + GeneralInfo.ActiveConnection + "\" } }";
        }

        /// <summary>
        /// Reads the TCP/IP page and then the DNS page, and merges both into one "WiredLan" JSON
        /// object. Each page gets the same three checks: empty reply, "Error" anywhere in the
        /// reply, and "timed out". A failed DNS read returns only the error string and drops the
        /// TCP/IP values already read.
        /// </summary>
        public override string ReadWiredLanSettings()
        {
            WriteToLogFile("Reading TCP/IP settings from printer", "None");
            string response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/itcpipv4.htm", "", UserName, Password, "Basic", 60000);
            if (string.IsNullOrEmpty(response))
            {
                WriteToLogFile("ReadTCPIPSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            if (response.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings: " + response, "None");
                return "Error: " + response;
            }
            if (response.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings - " + response, "None");
                return "Error: time out";
            }

            // Each value is taken from the table cell after its label. The label text must match
            // the page exactly, including the > and < around it.
            string ipAddressMethod = Mivolix.Tools.Tools.GetSubString(response, ">Acquiring the IP Address<", "value\">", "</td>");
            string usingAPIPA = Mivolix.Tools.Tools.GetSubString(response, "(APIPA)", "value\">", "</td>");
            string ipAddress = Mivolix.Tools.Tools.GetSubString(response, ">IP Address</td>", "value\">", "</td>");
            string subnetMask = Mivolix.Tools.Tools.GetSubString(response, ">Subnet Mask<", "value\">", "</td>");
            string gateway = Mivolix.Tools.Tools.GetSubString(response, ">Default Gateway<", "value\">", "</td>");
            string usingARPPing = Mivolix.Tools.Tools.GetSubString(response, "ARP + Ping<", "value\">", "</td>");
            // UsingAPIPA and UsingARPPing are written without quotes. The page shows them as
            // Enable or Disable, and the Replace calls at the end of the method turn those words
            // into JSON booleans. The string is left open here and is closed after the DNS values
            // are added.
            string json = "{ \"WiredLan\": { \"IPAddressSettingMethod\": \"" + ipAddressMethod + "\", \"UsingAPIPA\": " + usingAPIPA + ", \"IPAddress\": \"" + ipAddress + "\", \"SubnetMask\": \"" + subnetMask + "\", \"DefaultGateway\": \"" + gateway + "\", \"UsingARPPing\": " + usingARPPing + ", ";

            WriteToLogFile("Reading DNS settings from printer", "None");
            response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/cdns.htm", "", UserName, Password, "Basic", 60000);
            if (string.IsNullOrEmpty(response))
            {
                WriteToLogFile("ReadDNSSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            if (response.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadDNSSettings: " + response, "None");
                return "Error: " + response;
            }
            if (response.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadDNSSettings - " + response, "None");
                return "Error: time out";
            }

            // GetSubString4 takes one more marker than GetSubString. Here it reads the text of the
            // option marked SELECTED after the label.
            string dnsMethod = Mivolix.Tools.Tools.GetSubString4(response, ">Acquire DNS Server Address Automatically<", "<option SELECTED", ">", "</option>");
            // The DNS server addresses are read from the input fields named W_DS2, W_DS3 and
            // W_DS4. WriteDNSSettings sends the addresses back under the same three names.
            string dnsServer1 = Mivolix.Tools.Tools.GetSubString4(response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS2\"", "value=\"", "\"");
            string dnsServer2 = Mivolix.Tools.Tools.GetSubString4(response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS3\"", "value=\"", "\"");
            string dnsServer3 = Mivolix.Tools.Tools.GetSubString4(response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS4\"", "value=\"", "\"");
            // A selected option containing "Enable" becomes "Auto". Any other text, including an
            // empty string, becomes "Manual", the same word WriteDNSSettings tests for.
            if (dnsMethod.Contains("Enable"))
            {
                dnsMethod = "Auto";
            }
            else
            {
                dnsMethod = "Manual";
            }
            // This closes both the inner WiredLan object and the outer object.
            json = json + "\"DNSServerSettingMethod\": \"" + dnsMethod + "\", \"DNSServerIPAddress1\": \"" + dnsServer1 + "\", \"DNSServerIPAddress2\": \"" + dnsServer2 + "\", \"DNSServerIPAddress3\": \"" + dnsServer3 + "\" } }";
            // The replacement takes only an unquoted value, so the two boolean fields are
            // rewritten and quoted values keep their words.
            json = json.Replace(": Enable,", ": true,");
            json = json.Replace(": Disable,", ": false,");
            return json;
        }

        /// <summary>
        /// Reads the wireless page, then the same TCP/IP and DNS pages as the wired read, and
        /// builds one "WirelessLan" JSON object from all three. An error on any page returns only
        /// that error string, and all values read so far are dropped.
        /// </summary>
        public override string ReadWirelessLanSettings()
        {
            WriteToLogFile("Reading wireless general settings from printer", "None");
            string response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/cwireless.htm", "", UserName, Password, "Basic", 60000);
            if (string.IsNullOrEmpty(response))
            {
                WriteToLogFile("ReadWirelessGeneralSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            if (response.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadWirelessGeneralSettings: " + response, "None");
                return "Error: " + response;
            }
            if (response.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadWirelessGeneralSettings - " + response, "None");
                return "Error: time out";
            }

            // Drop-down settings are read from the option marked SELECTED. Text settings are read
            // from the value attribute of the input that follows the label.
            string networkMode = Mivolix.Tools.Tools.GetSubString4(response, ">Network Mode<", "<option SELECTED", ">", "</option>");
            string ssid = Mivolix.Tools.Tools.GetSubString(response, ">SSID<", "value=\"", "\"");
            string channel = Mivolix.Tools.Tools.GetSubString4(response, ">Channel<", "<option SELECTED", ">", "</option>");
            string communicationStandard = Mivolix.Tools.Tools.GetSubString4(response, ">Communication Standard<", "<option SELECTED", ">", "</option>");
            string authenticationMethod = Mivolix.Tools.Tools.GetSubString4(response, ">Authentication Algorithm<", "<option SELECTED", ">", "</option>");
            string encryptionMethod = Mivolix.Tools.Tools.GetSubString4(response, ">Encryption Type<", "<option SELECTED", ">", "</option>");
            string defaultWEPKey = Mivolix.Tools.Tools.GetSubString4(response, ">Default WEP Key<", "<option SELECTED", ">", "</option>");
            string wepKey1 = Mivolix.Tools.Tools.GetSubString(response, ">WEP Key1<", "value=\"", "\"");
            string wepKey2 = Mivolix.Tools.Tools.GetSubString(response, ">WEP Key2<", "value=\"", "\"");
            string wepKey3 = Mivolix.Tools.Tools.GetSubString(response, ">WEP Key3<", "value=\"", "\"");
            string wepKey4 = Mivolix.Tools.Tools.GetSubString(response, ">WEP Key4<", "value=\"", "\"");
            string presharedKey = Mivolix.Tools.Tools.GetSubString(response, ">WPA Pre-Shared Key<", "value=\"", "\"");
            string eapMethod = Mivolix.Tools.Tools.GetSubString4(response, ">EAP Type<", "<option SELECTED", ">", "</option>");
            string eapIdentity = Mivolix.Tools.Tools.GetSubString(response, ">User ID<", "value=\"", "\"");
            string peapPassword = Mivolix.Tools.Tools.GetSubString(response, ">Password<", "value=\"", "\"");
            string eapCaCert = Mivolix.Tools.Tools.GetSubString4(response, ">CA Certificate<", "<option SELECTED", ">", "</option>");
            string eapClCert = Mivolix.Tools.Tools.GetSubString4(response, ">Client Certificate<", "<option SELECTED", ">", "</option>");
            // The anonymous name is read from a div, using the same markers as the status page.
            string eapAnonymousIdentity = Mivolix.Tools.Tools.GetSubString(response, "Anonymous Name", "white-space\">", "</div>");

            // These checks are separate ifs, not an else-if chain, so the highest digit present
            // wins. "Key 2" gives 2, a text containing both 1 and 4 gives 4, and text with no
            // digit 1 to 4 keeps the default of 1. WriteWirelessGeneralSettings checks digits in
            // the opposite order, from 1 up.
            int defaultKeyIndex = 1;
            if (defaultWEPKey.Contains("1"))
            {
                defaultKeyIndex = 1;
            }
            if (defaultWEPKey.Contains("2"))
            {
                defaultKeyIndex = 2;
            }
            if (defaultWEPKey.Contains("3"))
            {
                defaultKeyIndex = 3;
            }
            if (defaultWEPKey.Contains("4"))
            {
                defaultKeyIndex = 4;
            }

            // AdhocChannel and DefaultWEPKey are written as bare JSON tokens, without quotes. The
            // dongle hardware and software versions are not read from any page; they come from
            // GeneralInfo.
            string json = "{ \"WirelessLan\": { \"NetworkMode\": \"" + networkMode + "\", \"SSID\": \"" + ssid + "\", \"AdhocChannel\": " + channel + ", \"CommunicationStandard\": \"" + communicationStandard + "\", \"AuthenticationMethod\": \"" + authenticationMethod + "\", \"EncryptionMethod\": \"" + encryptionMethod + "\", \"DefaultWEPKey\": " + defaultKeyIndex.ToString() + ", \"WEPKey1\": \"" + wepKey1 + "\", \"WEPKey2\": \"" + wepKey2 + "\", \"WEPKey3\": \"" + wepKey3 + "\", \"WEPKey4\": \"" + wepKey4 + "\", \"PresharedKey\": \"" + presharedKey + "\", \"EapMethod\": \"" + eapMethod + "\", \"EapIdentity\": \"" + eapIdentity + "\", \"PeapPassword\": \"" + peapPassword + "\", \"EapCaCert\": \"" + eapCaCert + "\", \"EapClCert\": \"" + eapClCert + "\", \"EapAnonymousIdentity\": \"" + eapAnonymousIdentity + "\", \"DongleHardwareVersion\": \"" + GeneralInfo.WiFiDongleHardwareVersion + "\", \"DongleSoftwareVersion\": \"" + GeneralInfo.WiFiDongleSoftwareVersion + "\", ";

            // The TCP/IP and DNS reads that follow are the same as in ReadWiredLanSettings.
            WriteToLogFile("Reading TCP/IP settings from printer", "None");
            response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/itcpipv4.htm", "", UserName, Password, "Basic", 60000);
            if (string.IsNullOrEmpty(response))
            {
                WriteToLogFile("ReadTCPIPSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            if (response.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings: " + response, "None");
                return "Error: " + response;
            }
            if (response.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings - " + response, "None");
                return "Error: time out";
            }

            string ipAddressMethod = Mivolix.Tools.Tools.GetSubString(response, ">Acquiring the IP Address<", "value\">", "</td>");
            string usingAPIPA = Mivolix.Tools.Tools.GetSubString(response, "(APIPA)", "value\">", "</td>");
            string ipAddress = Mivolix.Tools.Tools.GetSubString(response, ">IP Address</td>", "value\">", "</td>");
            string subnetMask = Mivolix.Tools.Tools.GetSubString(response, ">Subnet Mask<", "value\">", "</td>");
            string gateway = Mivolix.Tools.Tools.GetSubString(response, ">Default Gateway<", "value\">", "</td>");
            string usingARPPing = Mivolix.Tools.Tools.GetSubString(response, "ARP + Ping<", "value\">", "</td>");
            // The TCP/IP fields are added to the same WirelessLan object. They are not wrapped in
            // an object of their own.
            json = json + "\"IPAddressSettingMethod\": \"" + ipAddressMethod + "\", \"UsingAPIPA\": " + usingAPIPA + ", \"IPAddress\": \"" + ipAddress + "\", \"SubnetMask\": \"" + subnetMask + "\", \"DefaultGateway\": \"" + gateway + "\", \"UsingARPPing\": " + usingARPPing + ", ";

            WriteToLogFile("Reading DNS settings from printer", "None");
            response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/cdns.htm", "", UserName, Password, "Basic", 60000);
            if (string.IsNullOrEmpty(response))
            {
                WriteToLogFile("ReadDNSSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            if (response.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadDNSSettings: " + response, "None");
                return "Error: " + response;
            }
            if (response.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadDNSSettings - " + response, "None");
                return "Error: time out";
            }

            string dnsMethod = Mivolix.Tools.Tools.GetSubString4(response, ">Acquire DNS Server Address Automatically<", "<option SELECTED", ">", "</option>");
            string dnsServer1 = Mivolix.Tools.Tools.GetSubString4(response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS2\"", "value=\"", "\"");
            string dnsServer2 = Mivolix.Tools.Tools.GetSubString4(response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS3\"", "value=\"", "\"");
            string dnsServer3 = Mivolix.Tools.Tools.GetSubString4(response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS4\"", "value=\"", "\"");
            if (dnsMethod.Contains("Enable"))
            {
                dnsMethod = "Auto";
            }
            else
            {
                dnsMethod = "Manual";
            }
            // DNS fields close the WirelessLan object and the outer object.
            json = json + "\"DNSServerSettingMethod\": \"" + dnsMethod + "\", \"DNSServerIPAddress1\": \"" + dnsServer1 + "\", \"DNSServerIPAddress2\": \"" + dnsServer2 + "\", \"DNSServerIPAddress3\": \"" + dnsServer3 + "\" } }";
            // As in the wired read, these replacements turn the unquoted Enable/Disable flags into
            // JSON booleans and leave quoted values, such as the SSID or a key, as they are.
            json = json.Replace(": Enable,", ": true,");
            json = json.Replace(": Disable,", ": false,");
            return json;
        }

        /// <summary>
        /// Reads the certificate list page and returns compact JSON with the filled client and CA
        /// certificate slots. The slots come from JavaScript array literals on the page: three
        /// client slots after "tbrSet2()" and ten CA slots after "tbrSet3()". Unlike the other
        /// reads, the reply must begin with "Response Status: OK", and any other start returns
        /// "Error: " followed by the reply.
        /// </summary>
        public override string ReadCertificateList()
        {
            // The configuration is used only for API_VERSION in ExtendedModelID.
            Configuration config = Configuration.Instance;
            WriteToLogFile("Reading certificate list from printer", "None");
            string response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/CcertList_detail.htm", "", UserName, Password, "Basic", 60000);
            if (string.IsNullOrEmpty(response))
            {
                WriteToLogFile("ReadCertificateList: Response is null or empty", "None");
                return "Error: no response.";
            }
            if (response.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadCertificateList - " + response, "None");
                return "Error: time out";
            }
            if (!response.StartsWith("Response Status: OK", StringComparison.CurrentCultureIgnoreCase))
            {
                WriteToLogFile("ReadCertificateList: " + response, "None");
                return "Error: " + response;
            }

            List<MivolixJSONPICSCertificateInfo> clientCertificates = new List<MivolixJSONPICSCertificateInfo>();
            List<MivolixJSONPICSCertificateInfo> caCertificates = new List<MivolixJSONPICSCertificateInfo>();

            for (int i = 0; i < 3; i++)
            {
                // Takes the argument list of the line "ra[i] = new Array(...)" that follows the
                // section marker, for slot i.
                string row = Mivolix.Tools.Tools.GetSubString(response, "tbrSet2()", "ra[" + i.ToString() + "] = new Array(", ");");
                // Quotes and every space are removed, so a subject such as "CN=Shop Printer" comes
                // out as "CN=ShopPrinter". "&amp;nbsp;" is removed before "&amp;". In the other
                // order, "&amp;nbsp;" would leave "nbsp;" behind in the field.
                row = row.Replace("\"", "");
                row = row.Replace(" ", "");
                row = row.Replace("&amp;nbsp;", "");
                row = row.Replace("&amp;", "");
                row = row.Replace("&nbsp;", "");
                // A comma inside a field value would shift every later field index by one.
                string[] fields = row.Split(new char[] { ',' });
                MivolixJSONPICSCertificateInfo info = new MivolixJSONPICSCertificateInfo();
                info.Index = i + 1;
                // A status code other than 0, 1 or 2 leaves Status unset.
                switch (fields[0])
                {
                    case "0":
                        info.Status = "Unused";
                        break;
                    case "1":
                        info.Status = "Used";
                        break;
                    case "2":
                        info.Status = "No Certificate";
                        break;
                }
                // Status "2" means the slot is empty, so it is left out of the output. Client rows
                // have no type column, so their field indices are one lower than in the CA rows.
                // Indices 3 and 9 are not used. A row with fewer than 11 fields throws
                // IndexOutOfRangeException.
                if (fields[0] != "2")
                {
                    info.Subject = fields[1];
                    info.Issuer = fields[2];
                    info.SerialNumber = fields[4];
                    info.SignatureAlgorithm = fields[5];
                    info.ValidFrom = fields[6];
                    info.ValidTo = fields[7];
                    info.SubjectPublicKeyInfo = fields[8];
                    info.FingerPrint = fields[10];
                    clientCertificates.Add(info);
                }
            }

            // Same row parsing as the client loop, over ten CA slots.
            for (int i = 0; i < 10; i++)
            {
                string row = Mivolix.Tools.Tools.GetSubString(response, "tbrSet3()", "ra[" + i.ToString() + "] = new Array(", ");");
                row = row.Replace("\"", "");
                row = row.Replace(" ", "");
                row = row.Replace("&amp;nbsp;", "");
                row = row.Replace("&amp;", "");
                row = row.Replace("&nbsp;", "");
                string[] fields = row.Split(new char[] { ',' });
                MivolixJSONPICSCertificateInfo info = new MivolixJSONPICSCertificateInfo();
                info.Index = i + 1;
                switch (fields[0])
                {
                    case "0":
                        info.Status = "Unused";
                        break;
                    case "1":
                        info.Status = "Used";
                        break;
                    case "2":
                        info.Status = "No Certificate";
                        break;
                }
                // Type code 0 becomes "root", 1 becomes "middle" and 2 becomes an empty string.
                // Any other code leaves Type unset.
                switch (fields[1])
                {
                    case "0":
                        info.Type = "root";
                        break;
                    case "1":
                        info.Type = "middle";
                        break;
                    case "2":
                        info.Type = "";
                        break;
                }
                // In CA rows the certificate data starts at index 2, because index 1 holds the
                // type.
                if (fields[0] != "2")
                {
                    info.Subject = fields[2];
                    info.Issuer = fields[3];
                    info.SerialNumber = fields[5];
                    info.SignatureAlgorithm = fields[6];
                    info.ValidFrom = fields[7];
                    info.ValidTo = fields[8];
                    info.SubjectPublicKeyInfo = fields[9];
                    info.FingerPrint = fields[11];
                    caCertificates.Add(info);
                }
            }

            // Index is the 1-based slot number, so gaps show which slots are empty. For example,
            // if only slots 1 and 3 hold certificates, the array has entries with Index 1 and 3.
            // Building the output with JObject escapes any quotes in the values.
            JArray clientArray = new JArray(clientCertificates.OrderBy(c => c.Index).Select(c => new JObject(
                new JProperty("Index", c.Index),
                new JProperty("Status", c.Status),
                new JProperty("Subject", c.Subject),
                new JProperty("Issuer", c.Issuer),
                new JProperty("SerialNumber", c.SerialNumber),
                new JProperty("SignatureAlgorithm", c.SignatureAlgorithm),
                new JProperty("ValidFrom", c.ValidFrom),
                new JProperty("ValidTo", c.ValidTo),
                new JProperty("SubjectPublicKeyInfo", c.SubjectPublicKeyInfo),
                new JProperty("FingerPrint", c.FingerPrint))));

            JArray caArray = new JArray(caCertificates.OrderBy(c => c.Index).Select(c => new JObject(
                new JProperty("Index", c.Index),
                new JProperty("Status", c.Status),
                new JProperty("Type", c.Type),
                new JProperty("Subject", c.Subject),
                new JProperty("Issuer", c.Issuer),
                new JProperty("SerialNumber", c.SerialNumber),
                new JProperty("SignatureAlgorithm", c.SignatureAlgorithm),
                new JProperty("ValidFrom", c.ValidFrom),
                new JProperty("ValidTo", c.ValidTo),
                new JProperty("SubjectPublicKeyInfo", c.SubjectPublicKeyInfo),
                new JProperty("FingerPrint", c.FingerPrint))));

            // ExtendedModelID joins a fixed prefix, the printer model and UIB model joined by "_",
            // and the API version, with "@@" between the three parts.
            JObject certificateList = new JObject(new JProperty("CertificateList", new JObject(
                new JProperty("PrinterID", GeneralInfo.PrinterID),
                new JProperty("ExtendedModelID", "Mivolix@@" + GeneralInfo.PrinterModel + "_" + GeneralInfo.UIBModel + "@@" + config.API_VERSION),
                new JProperty("ClientCertificates", clientArray),
                new JProperty("CACertificates", caArray))));

            // Formatting.None writes the JSON on a single line with no indentation.
            return certificateList.ToString(Formatting.None);
        }

        /// <summary>
        /// Writes TCP/IP settings, then DNS settings, and returns 0 only if both succeed. The DNS
        /// step runs even when the TCP/IP step has failed. ResetPrinter is called only on full
        /// success, and its own result is ignored.
        /// </summary>
        public override int WriteWiredLanSettingsToPrinter(string ipAddressSettingMethod, string usingAPIPA, string ipAddress, string subnetMask, string gateway, string usingARPPing, string dnsServerSettingMethod, string dnsServerIPAddress1, string dnsServerIPAddress2, string dnsServerIPAddress3)
        {
            int tcpipResult = WriteWiredTCPIPSettings(ipAddressSettingMethod, usingAPIPA, ipAddress, subnetMask, gateway, usingARPPing);
            int dnsResult = WriteDNSSettings(dnsServerSettingMethod, dnsServerIPAddress1, dnsServerIPAddress2, dnsServerIPAddress3);
            if (tcpipResult == 0 && dnsResult == 0)
            {
                ResetPrinter();
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Sends the IPv4 settings to tcp_setv4.cgi as a GET query and returns 0 or -1. Only the
        /// exact word "Manual" selects W_IP8=1; any other method gives 4. The yes/no flags count as
        /// true when they start with an upper-case "T", so "True" gives 1 while "true" and "" give
        /// 0.
        /// </summary>
        private int WriteWiredTCPIPSettings(string ipAddressSettingMethod, string usingAPIPA, string ipAddress, string subnetMask, string gateway, string usingARPPing)
        {
            // prioritizeIPv4 is a fixed "True", so W_PRIP1=1 is always sent.
            string prioritizeIPv4 = "True";
            int result = -1;
            string parameters;
            WriteToLogFile("Writing wired TCP/IP settings to printer", "None");
            if (ipAddressSettingMethod == "Manual")
            {
                parameters = "W_IP8=1";
            }
            else
            {
                parameters = "W_IP8=4";
            }
            // Address values are percent-escaped through EncodeQueryValue. A null value is sent as
            // an empty string.
            parameters = parameters + "&W_IP1=" + EncodeQueryValue(ipAddress);
            parameters = parameters + "&W_IP2=" + EncodeQueryValue(subnetMask);
            parameters = parameters + "&W_IP3=" + EncodeQueryValue(gateway);
            if (usingAPIPA.StartsWith("T"))
            {
                parameters += "&W_IP10=1";
            }
            else
            {
                parameters += "&W_IP10=0";
            }
            if (usingARPPing.StartsWith("T"))
            {
                parameters += "&W_IP11=1";
            }
            else
            {
                parameters += "&W_IP11=0";
            }
            // This parameter name is already percent-encoded in the literal, so it is appended as
            // it is and not passed through EncodeQueryValue.
            parameters += "&%7BRP_IP12E2%7D=Enable";
            if (prioritizeIPv4.StartsWith("T"))
            {
                parameters += "&W_PRIP1=1";
            }
            else
            {
                parameters += "&W_PRIP1=0";
            }

            string response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/tcp_setv4.cgi?" + parameters, "", UserName, Password, "Basic", 60000);
            // The failure texts are checked before "OK". A reply that contains both a failure text
            // and "OK" counts as a failure.
            if (response.IndexOf("Operation has failed") > -1)
            {
                WriteToLogFile("Error writing wired TCP/IP settings to the printer: " + Printer.GetErrorMessage(response), "None");
            }
            else if (response.IndexOf("try again") > -1)
            {
                WriteToLogFile("Error writing wired TCP/IP settings to the printer: " + Printer.GetErrorMessage(response), "None");
            }
            else if (response.IndexOf("OK") > -1)
            {
                WriteToLogFile("Writing wired TCP/IP settings succeeded.", "None");
                result = 0;
            }
            else
            {
                // An unrecognised reply is logged as plain text with the HTML markup removed.
                WriteToLogFile("Error writing wired TCP/IP settings to the printer: " + Mivolix.Tools.Tools.ExtractTextFromHTML(response), "None");
            }
            return result;
        }

        /// <summary>
        /// Sends the DNS settings to dns_set.cgi and returns 0 or -1. The caller supplies only the
        /// server method and addresses. The host name, domain and DNS registration settings are
        /// read back from cdns.htm first and sent again unchanged, so this write does not reset
        /// them.
        /// </summary>
        private int WriteDNSSettings(string dnsServerSettingMethod, string dnsServerIPAddress1, string dnsServerIPAddress2, string dnsServerIPAddress3)
        {
            int result = -1;
            string parameters;
            // Only "Manual" sends W_DS1=1 with the three addresses. Automatic mode sends W_DS1=0
            // and no addresses at all.
            if (dnsServerSettingMethod == "Manual")
            {
                parameters = "W_DS1=1";
                parameters = parameters + "&W_DS2=" + EncodeQueryValue(dnsServerIPAddress1);
                parameters = parameters + "&W_DS3=" + EncodeQueryValue(dnsServerIPAddress2);
                parameters = parameters + "&W_DS4=" + EncodeQueryValue(dnsServerIPAddress3);
            }
            else
            {
                parameters = "W_DS1=0";
            }

            // These defaults are used only when the cdns.htm reply is null or empty.
            string hostNameAuto = "Enable";
            string hostName = "TM-T88VI";
            string domainName = "";
            string registerToDns = "Disable";
            string response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/cdns.htm", "", UserName, Password, "Basic", 60000);
            if (!string.IsNullOrEmpty(response))
            {
                hostNameAuto = Mivolix.Tools.Tools.GetSubString4(response, ">Acquire Host Name and Domain Name Automatically<", "<option SELECTED", ">", "</option>");
                hostName = Mivolix.Tools.Tools.GetSubString4(response, ">Host Name<", "name=\"W_DS9\"", "value=\"", "\"");
                domainName = Mivolix.Tools.Tools.GetSubString4(response, ">Domain Name<", "name=\"W_DS10\"", "value=\"", "\"");
                registerToDns = Mivolix.Tools.Tools.GetSubString4(response, ">Register the Network Interface's Address to DNS Server<", "<option SELECTED", ">", "</option>");
            }
            // The selected option is tested by its first letter. "Disable" (automatic host name
            // off) sends W_DS5=1 together with the current host and domain names. Any other text
            // sends W_DS5=0 and no names.
            if (hostNameAuto.StartsWith("D"))
            {
                parameters += "&W_DS5=1";
                parameters = parameters + "&W_DS9=" + EncodeQueryValue(hostName);
                parameters = parameters + "&W_DS10=" + EncodeQueryValue(domainName);
            }
            else
            {
                parameters += "&W_DS5=0";
            }
            // Registration is sent as W_DS11=0 when the selected text starts with "D". Any other
            // text, including "Enable", sends 1.
            if (registerToDns.StartsWith("D"))
            {
                parameters += "&W_DS11=0";
            }
            else
            {
                parameters += "&W_DS11=1";
            }

            response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/dns_set.cgi?" + parameters, "", UserName, Password, "Basic", 60000);
            // "OK" counts only without "Operation has failed", because an error page can also
            // contain "OK" and would otherwise count as success.
            if (response.IndexOf("OK") > -1 && response.IndexOf("Operation has failed") == -1)
            {
                WriteToLogFile("Writing DNS settings succeeded.", "None");
                result = 0;
            }
            else if (response.IndexOf("Operation has failed") > -1)
            {
                // A reply containing the failure text is logged through Printer.GetErrorMessage.
                // Any other failure is logged as plain text with the HTML removed.
                WriteToLogFile("Error writing DNS settings to the printer: " + Printer.GetErrorMessage(response), "None");
            }
            else
            {
                WriteToLogFile("Error writing DNS settings to the printer: " + Mivolix.Tools.Tools.ExtractTextFromHTML(response), "None");
            }
            return result;
        }

        /// <summary>
        /// Writes the wireless general settings, then TCP/IP, then DNS. All three steps run even if
        /// an earlier one fails, and 0 is returned only when all three return 0. Only then is
        /// ResetPrinter called, and its result is ignored.
        /// </summary>
        public override int WriteWirelessLanSettingsToPrinter(string networkMode, string ssid, string adhocChannel, string communicationStandard, string authenticationMethod, string encryptionMethod, string defaultWEPKey, string wepKey1, string wepKey2, string wepKey3, string wepKey4, string presharedKey, string eapMethod, string eapIdentity, string peapPassword, string eapCaCert, string eapClCert, string eapAnonymousIdentity, string ipAddressSettingMethod, string usingAPIPA, string ipAddress, string subnetMask, string gateway, string usingARPPing, string dnsServerSettingMethod, string dnsServerIPAddress1, string dnsServerIPAddress2, string dnsServerIPAddress3)
        {
            int generalResult = WriteWirelessGeneralSettings(networkMode, ssid, adhocChannel, communicationStandard, authenticationMethod, encryptionMethod, defaultWEPKey, wepKey1, wepKey2, wepKey3, wepKey4, presharedKey, eapMethod, eapIdentity, peapPassword, eapCaCert, eapClCert, eapAnonymousIdentity);
            int tcpipResult = WriteWirelessTCPIPSettings(ipAddressSettingMethod, usingAPIPA, ipAddress, subnetMask, gateway, usingARPPing);
            int dnsResult = WriteDNSSettings(dnsServerSettingMethod, dnsServerIPAddress1, dnsServerIPAddress2, dnsServerIPAddress3);
            if (generalResult == 0 && tcpipResult == 0 && dnsResult == 0)
            {
                ResetPrinter();
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Turns the settings names passed in into the numeric form codes that wireless_set.cgi
        /// expects, and sends them as one GET query. Returns 0 when the reply contains "OK" and no
        /// failure text, and -1 otherwise. Unrecognised names fall back to the first code of their
        /// field.
        /// </summary>
        private int WriteWirelessGeneralSettings(string networkMode, string ssid, string adhocChannel, string communicationStandard, string authenticationMethod, string encryptionMethod, string defaultWEPKey, string wepKey1, string wepKey2, string wepKey3, string wepKey4, string presharedKey, string eapMethod, string eapIdentity, string peapPassword, string eapCaCert, string eapClCert, string eapAnonymousIdentity)
        {
            int result = -1;
            WriteToLogFile("Writing wireless general settings to printer", "None");
            string parameters = "%7BR_WLH32%7D=2";
            // Only the exact text "802.11b/g/n" gives code 1. "Auto" and any other value give 6,
            // for both W_WL1 and W_WL30.
            switch (communicationStandard)
            {
                case "802.11b/g/n":
                    parameters += "&W_WL1=1";
                    parameters += "&W_WL30=1";
                    break;
                case "Auto":
                    parameters += "&W_WL1=6";
                    parameters += "&W_WL30=6";
                    break;
                default:
                    parameters += "&W_WL1=6";
                    parameters += "&W_WL30=6";
                    break;
            }
            // Only "Ad-Hoc" gives W_WL2=2. Anything else, including "Infrastructure", gives 1.
            switch (networkMode)
            {
                case "Infrastructure":
                    parameters += "&W_WL2=1";
                    break;
                case "Ad-Hoc":
                    parameters += "&W_WL2=2";
                    break;
                default:
                    parameters += "&W_WL2=1";
                    break;
            }
            parameters = parameters + "&W_WL21=" + EncodeQueryValue(ssid);
            parameters += "&%7BR_WLH2%7D=0";
            // The order of the tests matters: the WEP tests use Contains, so "WEP 64bit" gives 2/2
            // and "WEP 128bit" gives 3/3. The WPA names must match exactly. Any name containing
            // "Enterprise" gives 9. Unknown text is sent the same way as "None".
            if (encryptionMethod == "None")
            {
                parameters += "&W_WL4=1";
                parameters += "&W_WL23=1";
            }
            else if (encryptionMethod.Contains("WEP") && encryptionMethod.Contains("64"))
            {
                parameters += "&W_WL4=2";
                parameters += "&W_WL23=2";
            }
            else if (encryptionMethod.Contains("WEP") && encryptionMethod.Contains("128"))
            {
                parameters += "&W_WL4=3";
                parameters += "&W_WL23=3";
            }
            else if (encryptionMethod == "WPA-PSK")
            {
                parameters += "&W_WL4=5";
                parameters += "&W_WL23=1";
            }
            else if (encryptionMethod == "WPA2-PSK")
            {
                parameters += "&W_WL4=8";
                parameters += "&W_WL23=1";
            }
            else if (encryptionMethod.Contains("Enterprise"))
            {
                parameters += "&W_WL4=9";
                parameters += "&W_WL23=1";
            }
            else
            {
                parameters += "&W_WL4=1";
                parameters += "&W_WL23=1";
            }
            // The pre-shared key is sent whatever encryption method was chosen.
            parameters = parameters + "&W_WL5=" + EncodeQueryValue(presharedKey);
            // Unlike the read side, this else-if chain lets the lowest digit win. "Key 1" gives 1,
            // and text with no digit from 1 to 4 also gives 1.
            if (defaultWEPKey.Contains("1"))
            {
                parameters += "&W_WL6=1";
            }
            else if (defaultWEPKey.Contains("2"))
            {
                parameters += "&W_WL6=2";
            }
            else if (defaultWEPKey.Contains("3"))
            {
                parameters += "&W_WL6=3";
            }
            else if (defaultWEPKey.Contains("4"))
            {
                parameters += "&W_WL6=4";
            }
            else
            {
                parameters += "&W_WL6=1";
            }
            parameters = parameters + "&W_WL7=" + EncodeQueryValue(wepKey1);
            parameters = parameters + "&W_WL8=" + EncodeQueryValue(wepKey2);
            parameters = parameters + "&W_WL9=" + EncodeQueryValue(wepKey3);
            parameters = parameters + "&W_WL10=" + EncodeQueryValue(wepKey4);
            // W_WL24 to W_WL27 are always sent with the fixed value 2.
            parameters += "&W_WL24=2";
            parameters += "&W_WL25=2";
            parameters += "&W_WL26=2";
            parameters += "&W_WL27=2";
            // The method names must match exactly, including case. Anything unrecognised is sent
            // as OpenSystem, code 1.
            switch (authenticationMethod)
            {
                case "OpenSystem":
                    parameters += "&W_WL11=1";
                    break;
                case "SharedKey":
                    parameters += "&W_WL11=2";
                    break;
                case "Auto":
                    parameters += "&W_WL11=3";
                    break;
                default:
                    parameters += "&W_WL11=1";
                    break;
            }
            // An unknown EAP method is sent with the same code as EAP-TLS.
            switch (eapMethod)
            {
                case "EAP-TLS":
                    parameters += "&W_WL12=1";
                    break;
                case "PEAP-TLS":
                    parameters += "&W_WL12=2";
                    break;
                case "PEAP/MSCHAPv2":
                    parameters += "&W_WL12=3";
                    break;
                default:
                    parameters += "&W_WL12=1";
                    break;
            }
            // An empty certificate name gives 1. A name containing digit n, for n from 1 to 3,
            // gives n + 1. For example, "Client 2" gives W_WL13=3.
            if (eapClCert == "")
            {
                parameters += "&W_WL13=1";
            }
            else if (eapClCert.Contains("1"))
            {
                parameters += "&W_WL13=2";
            }
            else if (eapClCert.Contains("2"))
            {
                parameters += "&W_WL13=3";
            }
            else if (eapClCert.Contains("3"))
            {
                parameters += "&W_WL13=4";
            }
            else
            {
                parameters += "&W_WL13=1";
            }
            parameters = parameters + "&W_WL14=" + EncodeQueryValue(eapIdentity);
            parameters = parameters + "&W_WL15=" + EncodeQueryValue(peapPassword);
            parameters += "&W_WL20=0";
            // W_WL16 is always sent with an empty value.
            parameters += "&W_WL16=";
            // "10" is tested before "1" because "10" also contains "1". "CA 10" gives 11, "CA 1"
            // gives 2, and any other digit n gives n + 1. An empty name, or one with no digit,
            // gives 1.
            if (eapCaCert == "")
            {
                parameters += "&W_WL17=1";
            }
            else if (eapCaCert.Contains("10"))
            {
                parameters += "&W_WL17=11";
            }
            else if (eapCaCert.Contains("1"))
            {
                parameters += "&W_WL17=2";
            }
            else if (eapCaCert.Contains("2"))
            {
                parameters += "&W_WL17=3";
            }
            else if (eapCaCert.Contains("3"))
            {
                parameters += "&W_WL17=4";
            }
            else if (eapCaCert.Contains("4"))
            {
                parameters += "&W_WL17=5";
            }
            else if (eapCaCert.Contains("5"))
            {
                parameters += "&W_WL17=6";
            }
            else if (eapCaCert.Contains("6"))
            {
                parameters += "&W_WL17=7";
            }
            else if (eapCaCert.Contains("7"))
            {
                parameters += "&W_WL17=8";
            }
            else if (eapCaCert.Contains("8"))
            {
                parameters += "&W_WL17=9";
            }
            else if (eapCaCert.Contains("9"))
            {
                parameters += "&W_WL17=10";
            }
            else
            {
                parameters += "&W_WL17=1";
            }
            parameters = parameters + "&W_WL18=" + EncodeQueryValue(eapAnonymousIdentity);
            parameters += "&W_WL19=3";
            parameters += "&W_WL29=0";
            // A literal semicolon is added to the end of the query string, after the last
            // parameter.
            parameters += ";";

            string response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/wireless_set.cgi?" + parameters, "", UserName, Password, "Basic", 60000);
            // This test looks for the bare word "failed", which is wider than the "Operation has
            // failed" used by the TCP/IP and DNS writes. It runs before the "OK" test.
            if (response.IndexOf("failed") > -1)
            {
                WriteToLogFile("Error writing general wireless settings to the printer: " + Printer.GetErrorMessage(response), "None");
            }
            else if (response.IndexOf("try again") > -1)
            {
                WriteToLogFile("Error writing general wireless settings to the printer: " + Printer.GetErrorMessage(response), "None");
            }
            else if (response.IndexOf("OK") > -1)
            {
                WriteToLogFile("Writing general wireless settings succeeded.", "None");
                result = 0;
            }
            else
            {
                WriteToLogFile("Error writing general wireless settings to the printer: " + Mivolix.Tools.Tools.ExtractTextFromHTML(response), "None");
            }
            return result;
        }

        /// <summary>
        /// Wireless TCP/IP settings are written through the same wired method, to the same
        /// tcp_setv4.cgi endpoint with the same parameters.
        /// </summary>
        private int WriteWirelessTCPIPSettings(string ipAddressSettingMethod, string usingAPIPA, string ipAddress, string subnetMask, string gateway, string usingARPPing)
        {
            return WriteWiredTCPIPSettings(ipAddressSettingMethod, usingAPIPA, ipAddress, subnetMask, gateway, usingARPPing);
        }

        /// <summary>
        /// Null becomes an empty string. Any other value is percent-escaped by
        /// Uri.EscapeDataString. For example, "a&amp;b c" becomes "a%26b%20c", so the value cannot
        /// break the query's &amp; and = structure.
        /// </summary>
        private static string EncodeQueryValue(string value)
        {
            return value == null ? "" : Uri.EscapeDataString(value);
        }
    }
}
