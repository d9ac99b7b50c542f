/*
 * Manages one network printer model through the printer's web configuration pages. Most operations
 * send a form-encoded POST or a JSON GET to a CGI path under the printer's IP address, using
 * digest authentication with the stored user name and password, and then judge the outcome by
 * searching the reply for fixed phrases. Reads strip everything before the first brace,
 * deserialize with Newtonsoft.Json into the page classes at the end of the file, and hand back a
 * smaller JSON string built by concatenation. Writes return 0 on success and -1 otherwise, and
 * every outcome is logged through WriteToLogFile. ResetPrinter is the one operation that uses a
 * raw EscPos byte connection instead of HTTP.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace BriviBex
{
    /// <summary>
    /// Printer subclass for one model. It fills in the base-class hooks for the password, firmware,
    /// reset and LAN settings. The Password property holds the AES-encrypted password, and that
    /// value is used throughout.
    /// </summary>
    public sealed class PrinterT88V_i : Printer
    {
        public PrinterT88V_i(string ipAddress, string printerID, PrinterStatus status) : base(ipAddress, printerID, status)
        {

        }

        /// <summary>
        /// The printer's password form needs the current password plus the new one entered twice.
        /// The current one is recovered by decrypting the stored value, so the Decrypt arguments
        /// must stay identical to those of every Encrypt call in this class. Returns 0 when the
        /// printer answers OK and -1 otherwise.
        /// </summary>
        public override Int32 WritePasswordToPrinter(string newPassword)
        {
            Int32 returnCode = -1;
            String postData = "";
            Configuration configuration = Configuration.Instance;
            String response = "";

            // Each form value goes through Uri.EscapeDataString, so characters such as '&' or '='
            // in a password cannot split the form body into extra fields.
            postData = "OldPassword=" + Uri.EscapeDataString(Mivolix.Encryption.AESEncryption.Decrypt(this.Password, Mivolix.REST.REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256));
            postData = postData + "&NewPassword=" + Uri.EscapeDataString(newPassword);
            postData = postData + "&ReinputPassword=" + Uri.EscapeDataString(newPassword);
            // The request still authenticates with the old credentials, because the stored
            // Password is not changed until the printer accepts the new one.
            response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/webconfig/set_password.cgi", postData, this.UserName, this.Password, "Digest", 60000);

            // Success means the reply contains "OK" anywhere, matched case-sensitively. Nothing
            // else in the reply is parsed.
            if (response.IndexOf("OK") > -1)
            {
                this.WriteToLogFile("Password change was successful.", "None");
                // The stored encrypted password is replaced only after the printer has confirmed
                // the change. A failed request therefore leaves the object holding the password
                // the printer still uses.
                this.Password = Mivolix.Encryption.AESEncryption.Encrypt(newPassword, Mivolix.REST.REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);
                base.m_IsUpdated = true;
                returnCode = 0;
            }
            else
            {
                this.WriteToLogFile("Error changing the password: " + response, "None");
                returnCode = -1;
            }

            return returnCode;
        }

        /// <summary>
        /// No model-specific checks are made here: firmware updates are always allowed for this
        /// printer.
        /// </summary>
        protected override Boolean CanDoFirmwareUpdate()
        {
            return true;
        }

        /// <summary>
        /// Only names ending in ".rcx" pass, and the match is case-sensitive, so "fw.RCX" is
        /// rejected. A null name throws instead of returning false.
        /// </summary>
        protected override Boolean IsFirmwareFileNameOk(String fileName)
        {
            if (fileName.EndsWith(".rcx"))
                return true;

            return false;
        }

        /// <summary>
        /// Checks the firmware data, prints a warning slip, runs the update, waits one minute, then
        /// prints either a success slip or an error slip. Returns 0 only when both the validation
        /// and the update succeed.
        /// </summary>
        protected override Int32 UpdateFirmware(PICAgentFile file)
        {
            Int32 returnCode = -1;
            Boolean result = false;

            //Instantiate the object that will perform the actual firmware update.
            Mivolix.FirmwareUpdate.FirmwareUpdateT88V_i firmwareUpdateObject = new Mivolix.FirmwareUpdate.FirmwareUpdateT88V_i(file.FileName, file.RCXFile, this);
            // When validation fails, nothing is printed or sent. returnCode stays -1 and only the
            // cleanup below runs.
            result = firmwareUpdateObject.IsDataValid();

            if (result == true)
            {
                this.PrintStartFirmwareUpdateWarning();
                
                // The updater object received this printer in its constructor and reports 0 on
                // success. Any other value is treated as failure below.
                returnCode = firmwareUpdateObject.UpdateFirmware();

                // Blocks the calling thread for 60 seconds after every update attempt, success or
                // failure, before the end slip or error slip is sent to the printer.
                System.Threading.Thread.Sleep(60000);

                if (returnCode == 0)
                {
                    this.WriteToLogFile("Firmware update completed successfully.", "None");
                    this.PrintEndFirmwareUpdateWarning();
                    returnCode = 0;
                }
                else
                {
                    // Every nonzero code from the updater collapses to -1, so the caller never
                    // sees the updater's own error value.
                    PrintFirmwareUpdateError();
                    returnCode = -1;
                }
            }

            // Cleanup runs on both paths, including after a failed validation, so the updater's
            // resources are released whatever the result.
            firmwareUpdateObject.CleanUp();
            firmwareUpdateObject = null;

            // Forces a full garbage collection once the updater reference has been dropped. This
            // blocks briefly on every firmware update.
            GC.Collect();

            return returnCode;
        }

        /// <summary>
        /// Opens an EscPos connection to the printer's IP address and sends two fixed byte
        /// sequences in order, with a 100 ms pause between them. Each step runs only if the
        /// previous one returned 0, so the first nonzero code is the one returned. Any exception
        /// yields -1.
        /// </summary>
        public override Int32 ResetPrinter()
        {
            Int32 returnCode = -1;

            try
            {
                Mivolix.EscPos.EscPos printer = new Mivolix.EscPos.EscPos(this.GeneralInfo.IPAddress);

                // A nonzero result from openPrinter skips both sends but still reaches the sleep
                // and closePrinter.
                returnCode = printer.openPrinter();
                byte[] initData = { 0x1D, 0x28, 0x45, 0x03, 0x00, 0x01, 0x49, 0x4E };
                if (returnCode == 0)
                    returnCode = printer.sendData(initData);

                // The pause runs even when opening the connection or the first send has already
                // failed.
                System.Threading.Thread.Sleep(100);

                byte[] outData = { 0x1D, 0x28, 0x45, 0x04, 0x00, 0x02, 0x4F, 0x55, 0x54 };
                if (returnCode == 0)
                    returnCode = printer.sendData(outData);
                // closePrinter is called whatever the send results were, as long as nothing threw
                // earlier.
                printer.closePrinter();
            }
            catch
            {
                returnCode = -1;
            }

            return returnCode;
        }

        /// <summary>
        /// Sets the printer's password to a fixed known value, then posts a factory-default
        /// request. Returns 0 if the reply contains "OK", and also 0 when a reset is already in
        /// progress on this object.
        /// </summary>
        public override Int32 FactoryResetPrinter()
        {
            Int32 returnCode = -1;
            String postData = "";
            Configuration configuration = Configuration.Instance;
            String response = "";

            // A reset already running on this object makes the call return 0 at once without
            // contacting the printer, so callers cannot tell a skipped reset from a finished one.
            if (this.m_PrinterIsResetting == true)
            {
                this.WriteToLogFile("Factory-reset is already running. Ignoring this one.", "None");
                return 0;
            }

            this.m_PrinterIsResetting = true;

            // If the password change fails, the reset is still sent, using whatever credentials
            // are currently stored.
            if (this.WritePasswordToPrinter("mivolix") == 0)  //We need a clean password to do the factory-reset!
            {
                // Stores the encrypted fixed password and saves the printer record through
                // Database.UpdatePrinter. The saved record then holds the same credentials the
                // printer now uses.
                this.Password = Mivolix.Encryption.AESEncryption.Encrypt("mivolix", Mivolix.REST.REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);
                Database.Instance.UpdatePrinter(this);
            }

            postData = "Operation=FactoryDefault";
            // The reset request is given a timeout argument of 120000, double the 60000 used by
            // every other call in this class.
            response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/webconfig/set_reset.cgi", postData, this.UserName, this.Password, "Digest", 120000);

            if (response.IndexOf("OK") > -1)
            {
                this.WriteToLogFile("Factory-reset done.", "None");
                returnCode = 0;
            }
            else
            {
                this.WriteToLogFile("Error during factory-reset: " + response, "None");
                returnCode = -1;
            }

            // Clears the in-progress flag on both the success path and the failure path, so a
            // later reset can run.
            this.m_PrinterIsResetting = false;

            return returnCode;
        }

        /// <summary>
        /// GETs the general info page as JSON, copies selected fields into GeneralInfo, and returns
        /// a JSON summary. Returns a string starting with "Error" on an empty reply, an error reply
        /// or a timeout, and an empty string when no JSON can be parsed; callers have to tell these
        /// cases apart.
        /// </summary>
        public override String ReadGeneralInfo()
        {
            Configuration configuration = Configuration.Instance;

            this.WriteToLogFile("Reading general info from printer", "None");
            String jsonResponse = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/webconfig/info_general.cgi?format=json", "", this.UserName, this.Password, "Digest", 60000);

            // The checks run in a fixed order: empty reply, then "Error" anywhere ignoring case,
            // then "timed out". A reply that contains both "Error" and "timed out" therefore takes
            // the Error branch.
            if (String.IsNullOrEmpty(jsonResponse))
            {
                this.WriteToLogFile("ReadGeneralInfo: Response is null or empty", "None");
                return "Error: no response.";
            }
            else if (jsonResponse.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                this.WriteToLogFile("ReadGeneralInfo: " + jsonResponse, "None");
                return "Error: " + jsonResponse;
            }
            else if (jsonResponse.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                this.WriteToLogFile("ReadGeneralInfo - " + jsonResponse, "None");
                return "Error: time out";
            }

            //Everything looks fine so far, let's remove non-JSON stuff first...
            while (jsonResponse != "")
            {
                // Characters are dropped one at a time until the first '{'. For example,
                // "abc{\"General\":...}" becomes "{\"General\":...}". A reply with no brace ends
                // up as "", which deserializes to null and leads to the "no JSON" branch.
                if (jsonResponse[0] == '{')
                    break;

                jsonResponse = jsonResponse.Substring(1);
            }

            MivolixJSONInfoGeneralPage jsonData = null;
            // Newtonsoft matches JSON keys to the property names of MivolixJSONInfoGeneralPage.
            // Missing sections stay null.
            jsonData = JsonConvert.DeserializeObject<MivolixJSONInfoGeneralPage>(jsonResponse);
            if (jsonData != null)
            {
                // Only an empty FriendlyName is replaced by the printer ID; a null one is left as
                // it is.
                if (this.GeneralInfo.FriendlyName == "")
                    this.GeneralInfo.FriendlyName = this.GeneralInfo.PrinterID;
                
                // A blank serial number in the reply keeps whatever SerialNumber already held,
                // rather than wiping it.
                if (jsonData.General.PrinterSerialNumber != "") 
                    this.GeneralInfo.SerialNumber = jsonData.General.PrinterSerialNumber;
                
                this.GeneralInfo.MACAddressWired = jsonData.Wired.MACAddress;
                this.GeneralInfo.MACAddressWireless = jsonData.Wireless.MACAddress;
                // This model reports no Bluetooth address, and ActiveConnection is always set to
                // "Wired", whatever the reply says.
                this.GeneralInfo.BluetoothAddress = "n/a";
                this.GeneralInfo.FirmwareVersion = jsonData.General.SoftwareVersion;
                this.GeneralInfo.LocationName = jsonData.General.Location;
                this.GeneralInfo.AdministratorName = jsonData.General.Administrator;
                this.GeneralInfo.WiFiDongleHardwareVersion = jsonData.Wireless.HardwareVersion;
                this.GeneralInfo.WiFiDongleSoftwareVersion = jsonData.Wireless.SoftwareVersion;

                this.GeneralInfo.ActiveConnection = "Wired";
            }
            else
            {
                this.WriteToLogFile("ReadGeneralInfo: did not receive values from printer (no JSON found)", "None");
                return "";
            }

            // Only LocationName and AdministratorName pass through JsonConvert.ToString, which
            // adds the quotes and escapes the text. Every other value is inserted raw between
            // literal quotes. PrinterModel and UIBModel are not read from this reply; they are
            // whatever GeneralInfo already held.
            return "{ \"General\": { \"FriendlyName\": \"" + this.GeneralInfo.FriendlyName + "\", \"PrinterModel\": \"" + this.GeneralInfo.PrinterModel + "\", \"UIBModel\": \"" + this.GeneralInfo.UIBModel + "\", \"SerialNumber\": \"" + this.GeneralInfo.SerialNumber + "\", \"FirmwareVersion\": \"" + this.GeneralInfo.FirmwareVersion + "\", \"MACAddressWired\": \"" + this.GeneralInfo.MACAddressWired + "\", \"MACAddressWireless\": \"" + this.GeneralInfo.MACAddressWireless + "\", \"BluetoothAddress\": \"" + this.GeneralInfo.BluetoothAddress + "\", \"LocationName\": " + JsonConvert.ToString(this.GeneralInfo.LocationName) + ", \"AdministratorName\": " + JsonConvert.ToString(this.GeneralInfo.AdministratorName) + ", \"ActiveConnection\": \"" + this.GeneralInfo.ActiveConnection + "\" } }";
        }

        /// <summary>
        /// GETs the wired TCP/IP page as JSON and returns it reshaped under a "WiredLan" key. The
        /// error strings and the empty-string result follow the same pattern as ReadGeneralInfo.
        /// </summary>
        public override String ReadWiredLanSettings()
        {
            Configuration configuration = Configuration.Instance;

            this.WriteToLogFile("Reading wired TCP/IP settings from printer", "None");
            String jsonResponse = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/webconfig/config_tcpip_wired.cgi?format=json", "", this.UserName, this.Password, "Digest", 60000);

            if (String.IsNullOrEmpty(jsonResponse))
            {
                this.WriteToLogFile("ReadWiredTCPIPSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            else if (jsonResponse.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                this.WriteToLogFile("ReadWiredTCPIPSettings: " + jsonResponse, "None");
                return "Error: " + jsonResponse;
            }
            else if (jsonResponse.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                this.WriteToLogFile("ReadWiredTCPIPSettings - " + jsonResponse, "None");
                return "Error: time out";
            }

            //Everything looks fine so far, let's remove non-JSON stuff first...
            while (jsonResponse != "")
            {
                if (jsonResponse[0] == '{')
                    break;

                jsonResponse = jsonResponse.Substring(1);
            }

            // Every occurrence of Enable and Disable is rewritten so that the APIPA value becomes
            // text Newtonsoft can convert to the Boolean property. For example, "APIPA":"Enable"
            // becomes "APIPA":"true". The replacement also hits the same words inside any other
            // value.
            jsonResponse = jsonResponse.Replace("Enable", "true");
            jsonResponse = jsonResponse.Replace("Disable", "false");

            String result = "";
            MivolixJSONConfigTCPIPWiredPage jsonData = null;

            jsonData = JsonConvert.DeserializeObject<MivolixJSONConfigTCPIPWiredPage>(jsonResponse);
            if (jsonData != null)
            {
                // APIPA is written unquoted as true or false: bool.ToString gives "True", and
                // ToLower makes it "true". UsingARPPing is always false here.
                result = "{ \"WiredLan\": { \"IPAddressSettingMethod\": \"" + jsonData.WiredNetwork.IPAddressSettingMethod + "\", \"UsingAPIPA\": " + jsonData.WiredNetwork.APIPA.ToString().ToLower() + ", \"IPAddress\": \"" + jsonData.WiredNetwork.IPAddress + "\", \"SubnetMask\": \"" + jsonData.WiredNetwork.SubnetMask + "\", \"DefaultGateway\": \"" + jsonData.WiredNetwork.Gateway + "\", \"UsingARPPing\": false, \"DNSServerSettingMethod\": \"" + jsonData.WiredNetwork.DNSServerSettingMethod + "\", \"DNSServerIPAddress1\": \"" + jsonData.WiredNetwork.DNSServerIPAddress1 + "\", \"DNSServerIPAddress2\": \"" + jsonData.WiredNetwork.DNSServerIPAddress2 + "\", \"DNSServerIPAddress3\": \"" + jsonData.WiredNetwork.DNSServerIPAddress3 + "\" } }";
            }
            else
            {
                this.WriteToLogFile("ReadWiredTCPIPSettings: did not receive values from printer (no JSON found)", "None");
                return "";
            }
            return result;
        }

        /// <summary>
        /// Makes two GETs, one for the general wireless page and one for the wireless TCP/IP page,
        /// and merges both into one "WirelessLan" object. The first part leaves the object open
        /// with a trailing comma, and the second part closes it. A failure on the second request
        /// returns an error even though the first part was read.
        /// </summary>
        public override String ReadWirelessLanSettings()
        {
            Configuration configuration = Configuration.Instance;

            this.WriteToLogFile("Reading wireless general settings from printer", "None");
            String jsonResponse = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/webconfig/config_general_wireless.cgi?format=json", "", this.UserName, this.Password, "Digest", 60000);

            if (String.IsNullOrEmpty(jsonResponse))
            {
                this.WriteToLogFile("ReadWirelessGeneralSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            else if (jsonResponse.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                this.WriteToLogFile("ReadWirelessGeneralSettings: " + jsonResponse, "None");
                return "Error: " + jsonResponse;
            }
            else if (jsonResponse.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                this.WriteToLogFile("ReadWirelessGeneralSettings - " + jsonResponse, "None");
                return "Error: time out";
            }

            //Everything looks fine so far, let's remove non-JSON stuff first...
            while (jsonResponse != "")
            {
                if (jsonResponse[0] == '{')
                    break;

                jsonResponse = jsonResponse.Substring(1);
            }

            // Same Enable/Disable rewrite as the wired read, but with capitalised True and False.
            // Newtonsoft accepts either case when converting to bool.
            jsonResponse = jsonResponse.Replace("Enable", "True");
            jsonResponse = jsonResponse.Replace("Disable", "False");

            String result = "";
            MivolixJSONConfigGeneralWirelessPage jsonData = null;

            jsonData = JsonConvert.DeserializeObject<MivolixJSONConfigGeneralWirelessPage>(jsonResponse);

            // The default is 1. The checks run from 1 to 4 without else, so the last digit found
            // wins: "WEPKey3" gives 3, and a value containing both 1 and 2 gives 2. A value with
            // no digit from 1 to 4 stays 1.
            int defaultWEPKey = 1;
            if (jsonData != null && jsonData.WirelessLinkLayer != null && jsonData.WirelessLinkLayer.DefaultWEPKey != null)
            {
                if (jsonData.WirelessLinkLayer.DefaultWEPKey.Contains("1"))
                    defaultWEPKey = 1;
                if (jsonData.WirelessLinkLayer.DefaultWEPKey.Contains("2"))
                    defaultWEPKey = 2;
                if (jsonData.WirelessLinkLayer.DefaultWEPKey.Contains("3"))
                    defaultWEPKey = 3;
                if (jsonData.WirelessLinkLayer.DefaultWEPKey.Contains("4"))
                    defaultWEPKey = 4;
            }

            // A reply whose WirelessLinkLayer section is missing is treated the same as no JSON at
            // all.
            if (jsonData != null && jsonData.WirelessLinkLayer != null)
            {
                // AdhocChannel and DefaultWEPKey are inserted unquoted as numbers. The dongle
                // versions come from GeneralInfo, which is filled by ReadGeneralInfo, so they
                // reflect the last general read rather than this reply.
                result = "{ \"WirelessLan\": { \"NetworkMode\": \"" + jsonData.WirelessLinkLayer.NetworkMode + "\", \"SSID\": \"" + jsonData.WirelessLinkLayer.SSID + "\", \"AdhocChannel\": " + jsonData.WirelessLinkLayer.AdhocChannel + ", \"CommunicationStandard\": \"" + jsonData.WirelessLinkLayer.CommunicationStandard + "\", \"AuthenticationMethod\": \"" + jsonData.WirelessLinkLayer.AuthenticationMethod + "\", \"EncryptionMethod\": \"" + jsonData.WirelessLinkLayer.EncryptionMethod + "\", \"DefaultWEPKey\": " + defaultWEPKey + ", \"WEPKey1\": \"" + jsonData.WirelessLinkLayer.WEPKey1 + "\", \"WEPKey2\": \"" + jsonData.WirelessLinkLayer.WEPKey2 + "\", \"WEPKey3\": \"" + jsonData.WirelessLinkLayer.WEPKey3 + "\", \"WEPKey4\": \"" + jsonData.WirelessLinkLayer.WEPKey4 + "\", \"PresharedKey\": \"" + jsonData.WirelessLinkLayer.PresharedKey + "\", \"EapMethod\": \"" + jsonData.WirelessLinkLayer.EapMethod + "\", \"EapIdentity\": \"" + jsonData.WirelessLinkLayer.EapIdentity + "\", \"PeapPassword\": \"" + jsonData.WirelessLinkLayer.PeapPassword + "\", \"EapCaCert\": \"" + jsonData.WirelessLinkLayer.EapCaCerts + "\", \"EapClCert\": \"" + jsonData.WirelessLinkLayer.EapClCerts + "\", \"EapAnonymousIdentity\": \"" + jsonData.WirelessLinkLayer.EapAnonymousIdentity + "\", \"DongleHardwareVersion\": \"" + this.GeneralInfo.WiFiDongleHardwareVersion + "\", \"DongleSoftwareVersion\": \"" + this.GeneralInfo.WiFiDongleSoftwareVersion + "\", ";
            }
            else
            {
                this.WriteToLogFile("ReadWirelessGeneralSettings: did not receive values from printer (no JSON found)", "None");
                return "";
            }

            this.WriteToLogFile("Reading wireless TCP/IP settings from printer", "None");
            // The second request reuses jsonResponse and goes through the same checks, stripping
            // and Enable/Disable rewrite as the first.
            jsonResponse = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/webconfig/config_tcpip_wireless.cgi?format=json", "", this.UserName, this.Password, "Digest", 60000);

            if (String.IsNullOrEmpty(jsonResponse))
            {
                this.WriteToLogFile("ReadWirelessTCPIPSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            else if (jsonResponse.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                this.WriteToLogFile("ReadWirelessTCPIPSettings: " + jsonResponse, "None");
                return "Error: " + jsonResponse;
            }
            else if (jsonResponse.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                this.WriteToLogFile("ReadWirelessTCPIPSettings - " + jsonResponse, "None");
                return "Error: time out";
            }

            //Everything looks fine so far, let's remove non-JSON stuff first...
            while (jsonResponse != "")
            {
                if (jsonResponse[0] == '{')
                    break;

                jsonResponse = jsonResponse.Substring(1);
            }

            jsonResponse = jsonResponse.Replace("Enable", "True");
            jsonResponse = jsonResponse.Replace("Disable", "False");

            MivolixJSONConfigTCPIPWirelessPage tcpipJsonData = null;

            tcpipJsonData = JsonConvert.DeserializeObject<MivolixJSONConfigTCPIPWirelessPage>(jsonResponse);
            if (tcpipJsonData != null)
            {
                // Appends the TCP/IP fields and closes both braces. Unlike the wired read, no
                // UsingARPPing field is written.
                result = result + "\"IPAddressSettingMethod\": \"" + tcpipJsonData.WirelessNetwork.IPAddressSettingMethod + "\", \"UsingAPIPA\": " + tcpipJsonData.WirelessNetwork.APIPA.ToString().ToLower() + ", \"IPAddress\": \"" + tcpipJsonData.WirelessNetwork.IPAddress + "\", \"SubnetMask\": \"" + tcpipJsonData.WirelessNetwork.SubnetMask + "\", \"DefaultGateway\": \"" + tcpipJsonData.WirelessNetwork.Gateway + "\", \"DNSServerSettingMethod\": \"" + tcpipJsonData.WirelessNetwork.DNSServerSettingMethod + "\", \"DNSServerIPAddress1\": \"" + tcpipJsonData.WirelessNetwork.DNSServerIPAddress1 + "\", \"DNSServerIPAddress2\": \"" + tcpipJsonData.WirelessNetwork.DNSServerIPAddress2 + "\", \"DNSServerIPAddress3\": \"" + tcpipJsonData.WirelessNetwork.DNSServerIPAddress3 + "\" } }";
            }
            else
            {
                this.WriteToLogFile("ReadWirelessTCPIPSettings: did not receive values from printer (no JSON found)", "None");
                return "";
            }

            return result;
        }

        /// <summary>
        /// Builds the wired TCP/IP form and posts it. Only the exact value "Manual" selects manual
        /// addressing; any other method is sent as Auto. The address values are put into the form
        /// without escaping.
        /// </summary>
        public override Int32 WriteWiredLanSettingsToPrinter(String ipAddressSettingMethod, String usingAPIPA, String ipAddress, String subnetMask, String gateway, String usingARPPing, String dnsServerSettingMethod, String dnsServerIPAddress1, String dnsServerIPAddress2, String dnsServerIPAddress3)
        {
            String postData = "";

            // In manual mode the APIPA and DNS-method fields are left out, and only the address,
            // mask, gateway and the three DNS servers are sent.
            if (ipAddressSettingMethod == "Manual")
            {
                postData = "IPAddressSettingMethod=Manual";
                postData = postData + "&IPAddress=" + ipAddress;
                postData = postData + "&SubnetMask=" + subnetMask;
                postData = postData + "&Gateway=" + gateway;
                postData = postData + "&DNSServerIPAddress1=" + dnsServerIPAddress1;
                postData = postData + "&DNSServerIPAddress2=" + dnsServerIPAddress2;
                postData = postData + "&DNSServerIPAddress3=" + dnsServerIPAddress3;
            }
            else
            {
                postData = "IPAddressSettingMethod=Auto";
                // Only the exact string "True" enables APIPA; "true" or "Enable" sends Disable.
                if (usingAPIPA == "True")
                    postData += "&APIPA=Enable";
                else
                    postData += "&APIPA=Disable";

                if (dnsServerSettingMethod == "Manual")
                {
                    postData += "&DNSServerSettingMethod=Manual";
                    postData = postData + "&DNSServerIPAddress1=" + dnsServerIPAddress1;
                    postData = postData + "&DNSServerIPAddress2=" + dnsServerIPAddress2;
                    postData = postData + "&DNSServerIPAddress3=" + dnsServerIPAddress3;
                }
                else
                {
                    postData += "&DNSServerSettingMethod=Auto";
                }
            }

            Int32 returnCode = -1;

            String response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/webconfig/set_tcpip_wired.cgi", postData, this.UserName, this.Password, "Digest", 60000);
            // Success is recognised only by the phrase "Setting changes have been accepted". A
            // reply containing "Operation has failed" is reduced to a message by
            // Printer.GetErrorMessage; any other reply is logged as plain text taken from the
            // HTML.
            if (response.IndexOf("Setting changes have been accepted") > -1)
            {
                this.WriteToLogFile("Writing general wireless settings succeeded.", "None");
                returnCode = 0;
            }
            else if (response.IndexOf("Operation has failed") > -1)
            {
                this.WriteToLogFile("Error writing general wireless settings to the printer: " + Printer.GetErrorMessage(response), "None");
            }
            else
            {
                this.WriteToLogFile("Error writing general wireless settings to the printer: " + Mivolix.Tools.Tools.ExtractTextFromHTML(response), "None");
            }

            return returnCode;
        }

        /// <summary>
        /// Writes the general wireless settings first and the wireless TCP/IP settings second. The
        /// TCP/IP write is attempted only if the first returned 0. Either failure returns -1, and a
        /// first step that succeeded is not undone when the second fails.
        /// </summary>
        public override Int32 WriteWirelessLanSettingsToPrinter(String networkMode, String ssid, String adhocChannel, String communicationStandard, String authenticationMethod, String encryptionMethod, String defaultWEPKey, String wepKey1, String wepKey2, String wepKey3, String wepKey4, String presharedKey, String eapMethod, String eapIdentity, String peapPassword, String eapCaCert, String eapClCert, String eapAnonymousIdentity, String ipAddressSettingMethod, String usingAPIPA, String ipAddress, String subnetMask, String gateway, String usingARPPing, String dnsServerSettingMethod, String dnsServerIPAddress1, String dnsServerIPAddress2, String dnsServerIPAddress3)
        {
            if (this.WriteWirelessGeneralSettings(networkMode, ssid, adhocChannel, communicationStandard, authenticationMethod, encryptionMethod, defaultWEPKey, wepKey1, wepKey2, wepKey3, wepKey4, presharedKey, eapMethod, eapIdentity, peapPassword, eapCaCert, eapClCert, eapAnonymousIdentity) == 0)
            {
                if (this.WriteWirelessTCPIPSettings(ipAddressSettingMethod, usingAPIPA, ipAddress, subnetMask, gateway, usingARPPing, dnsServerSettingMethod, dnsServerIPAddress1, dnsServerIPAddress2, dnsServerIPAddress3) == 0)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds the general wireless form from the caller's values and posts it, returning 0 only
        /// when the reply contains "Operation is complete".
        /// </summary>
        Int32 WriteWirelessGeneralSettings(String networkMode, String ssid, String adhocChannel, String communicationStandard, String authenticationMethod, String encryptionMethod, String defaultWEPKey, String wepKey1, String wepKey2, String wepKey3, String wepKey4, String presharedKey, String eapMethod, String eapIdentity, String peapPassword, String eapCaCert, String eapClCert, String eapAnonymousIdentity)
        {
            Int32 returnCode = -1;
            String postData = "";
            String response = "";
            Configuration configuration = Configuration.Instance;

            this.WriteToLogFile("Writing wireless general settings to printer", "None");
            // networkMode is put into the form unescaped, while the SSID and communication
            // standard are escaped.
            postData = "NetworkMode=" + networkMode;
            postData = postData + "&SSID=" + Uri.EscapeDataString(ssid);
            // The ad hoc channel is sent only when the mode is exactly "Adhoc".
            if (networkMode == "Adhoc")
                postData = postData + "&AdhocChannel=" + adhocChannel;
            postData = postData + "&CommunicationStandard=" + Uri.EscapeDataString(communicationStandard);

            // The caller's encryptionMethod text is mapped to the printer's authentication and
            // encryption pair, and the caller's authenticationMethod is overwritten whenever a
            // branch matches. WEP is tested before the PSK and Enterprise cases. For example,
            // "WPA2-PSK (AES)" contains PSK and AES, so it gives WPA2PSK and AES. Text that
            // matches no branch keeps the caller's authenticationMethod with encryption None.
            string printerEncryptionMethod = "None";
            if (encryptionMethod == "None")
            {
                authenticationMethod = "OpenSystem";
                printerEncryptionMethod = "None";
            }
            else if (encryptionMethod.Contains("WEP"))
            {
                authenticationMethod = "SharedKey";
                printerEncryptionMethod = "WEP";
            }
            else if (encryptionMethod.Contains("PSK") && encryptionMethod.Contains("TKIP"))
            {
                authenticationMethod = "WPAPSK";
                printerEncryptionMethod = "TKIP";
            }
            else if (encryptionMethod.Contains("PSK") && encryptionMethod.Contains("AES"))
            {
                authenticationMethod = "WPA2PSK";
                printerEncryptionMethod = "AES";
            }
            else if (encryptionMethod.Contains("Enterprise") && encryptionMethod.Contains("TKIP"))
            {
                authenticationMethod = "WPAWPA2Enterprise";
                printerEncryptionMethod = "TKIP";
            }
            else if (encryptionMethod.Contains("Enterprise") && encryptionMethod.Contains("AES"))
            {
                authenticationMethod = "WPAWPA2Enterprise";
                printerEncryptionMethod = "AES";
            }
            postData = postData + "&AuthenticationMethod=" + authenticationMethod;
            postData = postData + "&EncryptionMethod=" + printerEncryptionMethod;

            // The WEP fields depend on the caller's encryptionMethod, not on the mapped value.
            // Here else-if means the first digit from 1 to 4 wins: "WEPKey2" sends WEPKey2. A
            // value with no such digit sends no DefaultWEPKey field at all.
            if (encryptionMethod.Contains("WEP"))
            {
                if (defaultWEPKey.ToLower().Contains("1"))
                    postData += "&DefaultWEPKey=WEPKey1";
                else if (defaultWEPKey.ToLower().Contains("2"))
                    postData += "&DefaultWEPKey=WEPKey2";
                else if (defaultWEPKey.ToLower().Contains("3"))
                    postData += "&DefaultWEPKey=WEPKey3";
                else if (defaultWEPKey.ToLower().Contains("4"))
                    postData += "&DefaultWEPKey=WEPKey4";

                postData = postData + "&WEPKey1=" + Uri.EscapeDataString(wepKey1);
                postData = postData + "&WEPKey2=" + Uri.EscapeDataString(wepKey2);
                postData = postData + "&WEPKey3=" + Uri.EscapeDataString(wepKey3);
                postData = postData + "&WEPKey4=" + Uri.EscapeDataString(wepKey4);
            }
            // This is tested after the mapping above, so a caller-supplied "WPAPSK" or "WPA2PSK"
            // that no branch overrode still sends the preshared key.
            if ((authenticationMethod == "WPAPSK") || (authenticationMethod == "WPA2PSK"))
            {
                postData = postData + "&PresharedKey=" + Uri.EscapeDataString(presharedKey);
            }

            // The EAP fields are sent for every encryption method, not only Enterprise. An empty
            // method defaults to EAPTLS, and empty CA or client certificate names both default to
            // the same fixed text.
            if (String.IsNullOrEmpty(eapMethod))
                postData += "&EapMethod=EAPTLS";
            else
                postData = postData + "&EapMethod=" + Uri.EscapeDataString(eapMethod);

            // Uri.EscapeDataString throws ArgumentNullException on null, so the identity, PEAP
            // password and anonymous identity must be non-null strings; empty strings are allowed.
            postData = postData + "&EapIdentity=" + Uri.EscapeDataString(eapIdentity);
            postData = postData + "&PeapPassword=" + Uri.EscapeDataString(peapPassword);

            if (String.IsNullOrEmpty(eapCaCert))
                postData += "&EapCaCerts=noCLcert";
            else
                postData = postData + "&EapCaCerts=" + Uri.EscapeDataString(eapCaCert);

            if (String.IsNullOrEmpty(eapClCert))
                postData += "&EapClCerts=noCLcert";
            else
                postData = postData + "&EapClCerts=" + Uri.EscapeDataString(eapClCert);

            postData = postData + "&EapAnonymousIdentity=" + Uri.EscapeDataString(eapAnonymousIdentity);

            response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/webconfig/set_general_wireless.cgi", postData, this.UserName, this.Password, "Digest", 60000);
            // This page reports success as "Operation is complete", unlike the TCP/IP pages, which
            // use "Setting changes have been accepted".
            if (response.IndexOf("Operation is complete") > -1)
            {
                this.WriteToLogFile("Writing general wireless settings succeeded.", "None");
                returnCode = 0;
            }
            else if (response.IndexOf("Operation has failed") > -1)
            {
                this.WriteToLogFile("Error writing general wireless settings to the printer: " + Printer.GetErrorMessage(response), "None");
            }
            else
            {
                this.WriteToLogFile("Error writing general wireless settings to the printer: " + Mivolix.Tools.Tools.ExtractTextFromHTML(response), "None");
            }

            return returnCode;
        }

        /// <summary>
        /// Builds the wireless TCP/IP form and posts it. Unlike the wired write, the address and
        /// DNS setting methods are passed through exactly as given, and only the exact value
        /// "Manual" adds the address or DNS server fields.
        /// </summary>
        Int32 WriteWirelessTCPIPSettings(String ipAddressSettingMethod, String usingAPIPA, String ipAddress, String subnetMask, String gateway, String usingARPPing, String dnsServerSettingMethod, String dnsServerIPAddress1, String dnsServerIPAddress2, String dnsServerIPAddress3)
        {
            Int32 returnCode = -1;
            String postData = "";
            Configuration configuration = Configuration.Instance;

            this.WriteToLogFile("Writing wireless TCP/IP settings to printer", "None");
            postData = "IPAddressSettingMethod=" + ipAddressSettingMethod;
            if (ipAddressSettingMethod == "Manual")
            {
                postData = postData + "&IPAddress=" + ipAddress;
                postData = postData + "&SubnetMask=" + subnetMask;
                postData = postData + "&Gateway=" + gateway;
                postData = postData + "&DNSServerIPAddress1=" + dnsServerIPAddress1;
                postData = postData + "&DNSServerIPAddress2=" + dnsServerIPAddress2;
                postData = postData + "&DNSServerIPAddress3=" + dnsServerIPAddress3;
            }
            else
            {
                // APIPA is disabled when the value starts with D or F, ignoring case, so
                // "Disable", "false" and "False" disable it. Anything else, including an empty
                // string, enables it, and a null value throws.
                if (usingAPIPA.IndexOf("D", StringComparison.CurrentCultureIgnoreCase) == 0 || usingAPIPA.IndexOf("F", StringComparison.CurrentCultureIgnoreCase) == 0)
                    postData += "&APIPA=Disable";
                else
                    postData += "&APIPA=Enable";

                postData = postData + "&DNSServerSettingMethod=" + dnsServerSettingMethod;

                if (dnsServerSettingMethod == "Manual")
                {
                    postData = postData + "&DNSServerIPAddress1=" + dnsServerIPAddress1;
                    postData = postData + "&DNSServerIPAddress2=" + dnsServerIPAddress2;
                    postData = postData + "&DNSServerIPAddress3=" + dnsServerIPAddress3;
                }
            }

            String response = Mivolix.REST.REST.SendToPrinter(Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/webconfig/set_tcpip_wireless.cgi", postData, this.UserName, this.Password, "Digest", 60000);

            // Success needs the phrase "Setting changes have been accepted". Other replies are
            // logged through GetErrorMessage or as text extracted from the HTML.
            if (response.IndexOf("Setting changes have been accepted") > -1)
            {
                this.WriteToLogFile("Writing wireless TCP/IP settings succeeded.", "None");
                returnCode = 0;
            }
            else if (response.IndexOf("Operation has failed") > -1)
            {
                this.WriteToLogFile("Error writing wireless TCP/IP settings to the printer: " + Printer.GetErrorMessage(response), "None");
            }
            else
            {
                this.WriteToLogFile("Error writing wireless TCP/IP settings to the printer: " + Mivolix.Tools.Tools.ExtractTextFromHTML(response), "None");
            }

            return returnCode;
        }
    }

    /// <summary>
    /// Models the "Response" object that each JSON page here carries. Success is kept as text and
    /// is not used to decide the outcome.
    /// </summary>
    public class MivolixJSONResponse
    {
        public String Success { get; set; }
    }


    //Begin info/printer settings classes
    public class MivolixJSONInfoGeneralPage
    {
        /// <summary>
        /// Root of the general info reply. Newtonsoft matches property names to JSON keys, ignoring
        /// case by default, and a section missing from the reply stays null.
        /// </summary>
        public MivolixJSONResponse Response { get; set; }
        public MivolixJSONGeneral General { get; set; }
        public MivolixJSONWired Wired { get; set; }
        public MivolixJSONWireless Wireless { get; set; }

    }

    /// <summary>
    /// The General section of the info page; serial number, software version, location and
    /// administrator are copied into GeneralInfo.
    /// </summary>
    public class MivolixJSONGeneral
    {
        public String Administrator { get; set; }
        public String Location { get; set; }
        public String SoftwareVersion { get; set; }
        public String ePOSDeviceVersion { get; set; }
        public String PrinterSerialNumber { get; set; }
    }

    public class MivolixJSONWired
    {
        public String MACAddress { get; set; }
    }

    /// <summary>
    /// Wireless section of the info page; its MAC address and dongle versions feed GeneralInfo.
    /// </summary>
    public class MivolixJSONWireless
    {
        public String MACAddress { get; set; }
        public String HardwareVersion { get; set; }
        public String SoftwareVersion { get; set; }
        public String CommunicationStandard { get; set; }
        public String NetworkMode { get; set; }
        public String SSID { get; set; }
        public String Region { get; set; }
        /// <summary>
        /// Int32, so a non-numeric channel value in the reply makes deserialization throw.
        /// </summary>
        public Int32 AdhocChannel { get; set; }
        public String AccessPoint { get; set; }
        public String SignalCondition { get; set; }
    }
    //End info/printer settings classes


    //Begin wired lan settings classes
    public class MivolixJSONConfigGeneralWiredPage
    {
        /// <summary>
        /// Root of a wired link-layer page; no read in this class requests it.
        /// </summary>
        public MivolixJSONResponse Response { get; set; }
        public MivolixJSONWiredLinkLayer WiredLinkLayer { get; set; }
    }

    public class MivolixJSONWiredLinkLayer
    {
        public String LinkSpeed { get; set; }
    }

    public class MivolixJSONConfigTCPIPWiredPage
    {
        /// <summary>
        /// Root of the wired TCP/IP reply that ReadWiredLanSettings deserializes.
        /// </summary>
        public MivolixJSONResponse Response { get; set; }
        public MivolixJSONWiredNetwork WiredNetwork { get; set; }
    }

    public class MivolixJSONWiredNetwork
    {
        public String IPAddressSettingMethod { get; set; }
        /// <summary>
        /// Boolean, so it only deserializes after the Enable/Disable rewrite has turned the
        /// printer's text into true or false.
        /// </summary>
        public Boolean APIPA { get; set; }
        public String IPAddress { get; set; }
        public String SubnetMask { get; set; }
        public String Gateway { get; set; }
        public String DNSServerSettingMethod { get; set; }
        public String DNSServerIPAddress1 { get; set; }
        public String DNSServerIPAddress2 { get; set; }
        public String DNSServerIPAddress3 { get; set; }
    }
    //End wired lan setting classes


    //Begin wireless lan settings classes
    public class MivolixJSONConfigGeneralWirelessPage
    {
        /// <summary>
        /// Root of the general wireless reply. ReadWirelessLanSettings requires WirelessLinkLayer
        /// to be present.
        /// </summary>
        public MivolixJSONResponse Response { get; set; }
        public MivolixJSONWirelessLinkLayer WirelessLinkLayer { get; set; }
    }

    public class MivolixJSONWirelessLinkLayer
    {
        public String NetworkMode { get; set; }
        public String SSID { get; set; }
        /// <summary>
        /// Int32, written unquoted into the merged wireless JSON.
        /// </summary>
        public Int32 AdhocChannel { get; set; }
        public String CommunicationStandard { get; set; }
        public String AuthenticationMethod { get; set; }
        public String EncryptionMethod { get; set; }
        /// <summary>
        /// Kept as text; the read reduces it to a number from 1 to 4 by looking for a digit.
        /// </summary>
        public String DefaultWEPKey { get; set; }
        public String WEPKey1 { get; set; }
        public String WEPKey2 { get; set; }
        public String WEPKey3 { get; set; }
        public String WEPKey4 { get; set; }
        public String PresharedKey { get; set; }
        public String EapMethod { get; set; }
        public String EapIdentity { get; set; }
        public String PeapPassword { get; set; }
        public String EapCaCerts { get; set; }
        public String EapClCerts { get; set; }
        public String EapAnonymousIdentity { get; set; }
    }

    public class MivolixJSONConfigTCPIPWirelessPage
    {
        /// <summary>
        /// Root of the wireless TCP/IP reply, the second of the two requests made by
        /// ReadWirelessLanSettings.
        /// </summary>
        public MivolixJSONResponse Response { get; set; }
        public MivolixJSONWirelessNetwork WirelessNetwork { get; set; }
    }

    public class MivolixJSONWirelessNetwork
    {
        public String IPAddressSettingMethod { get; set; }
        /// <summary>
        /// Boolean, relying on the True/False rewrite applied before deserializing.
        /// </summary>
        public Boolean APIPA { get; set; }
        public String IPAddress { get; set; }
        public String SubnetMask { get; set; }
        public String Gateway { get; set; }
        public String DNSServerSettingMethod { get; set; }
        public String DNSServerIPAddress1 { get; set; }
        public String DNSServerIPAddress2 { get; set; }
        public String DNSServerIPAddress3 { get; set; }
    }
    //End wireless lan settings classes
}
