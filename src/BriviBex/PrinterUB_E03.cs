/*
 * Reads and changes the settings of one printer model through the printer's built-in web pages,
 * plus a short control sequence sent over an EscPos connection. The read methods GET HTML pages
 * with Basic authentication and pull values out of the markup between fixed marker strings. They
 * assemble those values into JSON text by hand, or return a string that starts with "Error:". The
 * write methods POST form-encoded bodies to CGI endpoints with Digest authentication and decide
 * success by searching the response for a fixed phrase, returning 0 or -1. Every request goes to
 * GeneralInfo.IPAddress with the inherited UserName and Password; Password is kept AES-encrypted
 * and is decrypted only to send it as the old password.
 */
using System;
using System.Net;
using System.Threading;
using Mivolix.REST;
using Mivolix.Tools;
using Mivolix.Encryption;
using System.Security.Cryptography.X509Certificates;

namespace BriviBex
{
    /// <summary>
    /// Sealed printer driver that overrides the base Printer operations. State is shared with the
    /// base class through GeneralInfo, UserName, Password, m_IsUpdated and m_PrinterIsResetting; no
    /// fields of its own are added.
    /// </summary>
    public sealed class PrinterUB_E03 : Printer
    {
        /// <summary>
        /// Holds no state of its own; the address, ID and status all go to the base constructor.
        /// </summary>
        public PrinterUB_E03(string ipAddress, string printerID, PrinterStatus status)
         : base(ipAddress, printerID, status)
        {
        }

        /// <summary>
        /// Changes the login password on the printer and, only if the printer answers with "OK",
        /// replaces the stored encrypted Password with the new one. Returns 0 on success and -1
        /// otherwise. The old password comes from decrypting this.Password, so this.Password must
        /// already be encrypted with the same key, salt, hash, iteration count, IV and key size
        /// used at the Encrypt call below.
        /// </summary>
        public override int WritePasswordToPrinter(string newPassword)
        {

            int retVal = -1;
            string postData = "";
            Configuration config = Configuration.Instance;
            string result = "";

            // Each value is URL-escaped so that characters with a meaning in a form body cannot
            // split fields. For example, the password a&b=c is sent as a%26b%3Dc. The new password
            // is sent twice, once as NewPassword and once as ReinputPassword.
            postData = "OldPassword=" +
                Uri.EscapeDataString(Mivolix.Encryption.AESEncryption.Decrypt(this.Password, Mivolix.REST.REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256)) +
                "&NewPassword=" + Uri.EscapeDataString(newPassword) + "&ReinputPassword=" + Uri.EscapeDataString(newPassword);
            // Authenticates with the credentials that are stored before the change, using Digest
            // and a 60000 ms timeout.
            result = Mivolix.REST.REST.SendToPrinter
                (Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/set_password.cgi",
                postData, this.UserName, this.Password, "Digest", 60000);

            // The match uses the single-argument IndexOf, which is case-sensitive and
            // culture-sensitive, and accepts "OK" anywhere in the response text.
            if (result.IndexOf("OK") > -1)
            {

                WriteToLogFile("Password change was successful.", "None");
                // Re-encrypts with exactly the parameters used for decryption, so the next call,
                // which sends this value as the old password, gets back the plain text that the
                // printer now holds.
                this.Password = Mivolix.Encryption.AESEncryption.Encrypt(newPassword, Mivolix.REST.REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);
                // Flags this printer object as changed; the flag is set only on this success path.
                this.m_IsUpdated = true;
                retVal = 0;

            }
            else
            {
                // On failure this.Password is left alone, so it still matches the password the
                // printer kept.
                WriteToLogFile("Error changing the password: " + result, "None");
                retVal = -1;
            }

            return retVal;

        }

        /// <summary>
        /// Opens an EscPos connection to the printer's address and sends two fixed byte sequences,
        /// one after the other. Each step runs only while retVal is still 0, so the first non-zero
        /// code from openPrinter or sendData is what the method returns.
        /// </summary>
        public override int ResetPrinter()
        {

            int retVal = -1;

            try
            {
                Mivolix.EscPos.EscPos escPos = new Mivolix.EscPos.EscPos(this.GeneralInfo.IPAddress);
                retVal = escPos.openPrinter();

                // The bytes are sent exactly as listed; the order of the two arrays, the first one
                // before the second, is kept by the code.
                byte[] enterSettingMode = new byte[] { 29, 40, 69, 3, 0, 1, 73, 78 };
                if (retVal == 0)
                {
                    retVal = escPos.sendData(enterSettingMode);
                }

                // Waits 100 ms between the two sequences. The sleep runs even if opening or the
                // first send failed.
                Thread.Sleep(100);

                byte[] leaveSettingMode = new byte[] { 29, 40, 69, 4, 0, 2, 79, 85, 84 };
                if (retVal == 0)
                {
                    retVal = escPos.sendData(leaveSettingMode);
                }

                // closePrinter is called whatever retVal holds, but it is skipped when an earlier
                // call throws, because control then jumps straight to the catch.
                escPos.closePrinter();
                // 0 means only that the connection opened and both sequences were sent. The
                // printer's reaction is not checked, and any exception is swallowed and gives -1.
            }
            catch
            {
                retVal = -1;
            }

            return retVal;

        }

        /// <summary>
        /// Puts the printer back to factory settings in two requests: first the password is changed
        /// to the factory value, then a FactoryDefault operation is posted. A failed password
        /// change does not stop the reset; the reset is then sent with whatever Password is stored.
        /// Returns 0 when the reset response contains "OK" and -1 otherwise.
        /// </summary>
        public override int FactoryResetPrinter()
        {

            int retVal = -1;
            string postData = "";
            Configuration config = Configuration.Instance;
            string result = "";

            // While a reset is marked as running, a second call does nothing and still returns 0,
            // so a caller cannot tell it apart from a finished reset.
            if (m_PrinterIsResetting)
            {
                WriteToLogFile("Factory-reset is already running. Ignoring this one.", "None");
                return 0;
            }

            // The password is set back to the factory value first, so that the reset request below
            // can authenticate with the "mivolix" user name.
            m_PrinterIsResetting = true;

            //First reset the password to the factory default.
            if (WritePasswordToPrinter("mivolix") == 0)
            {
                // WritePasswordToPrinter has already stored this encrypted value; this line sets
                // it again and then saves the printer record through Database.Instance, so the
                // stored record matches the new password.
                this.Password = Mivolix.Encryption.AESEncryption.Encrypt("mivolix", Mivolix.REST.REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);
                Database.Instance.UpdatePrinter(this);
            }

            // This body has a single fixed field and needs no escaping.
            postData = "Operation=FactoryDefault";
            // The reset uses a longer timeout of 120000 ms. As for the password, success is a
            // response that contains "OK"; anything else returns -1.
            result = Mivolix.REST.REST.SendToPrinter
                (Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/set_reset.cgi",
                postData, this.UserName, this.Password, "Digest", 120000);
            // The same "OK" substring test as the password change; the response text is logged on
            // failure.
            if (result.IndexOf("OK") > -1)
            {
                WriteToLogFile("Factory-reset done.", "None");
                retVal = 0;
            }
            else
            {
                WriteToLogFile("Error during factory-reset: " + result, "None");
                retVal = -1;
            }
            // The running flag is cleared on both the success path and the failure path, before
            // the method returns.
            m_PrinterIsResetting = false;
            return retVal;

        }

        /// <summary>
        /// Fetches /istatus.htm, updates several GeneralInfo fields from it and returns them as a
        /// "General" JSON object. Any error string is returned before GeneralInfo is touched, so a
        /// failed read leaves the earlier values in place.
        /// </summary>
        public override string ReadGeneralInfo()
        {

            Configuration config = Configuration.Instance;


            WriteToLogFile("Reading general info from printer", "None");
            string returnedString = Mivolix.REST.REST.SendToPrinter
                 (Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/istatus.htm",
                 "", this.UserName, this.Password, "Basic", 60000);

            // A null or empty response is reported as no response. The next two checks are safe to
            // run because the text is known to be non-null.
            if (string.IsNullOrEmpty(returnedString))
            {
                WriteToLogFile("ReadGeneralInfo: Response is null or empty", "None");
                return "Error: no response.";
            }

            // Any occurrence of "error" in any letter case counts, including inside ordinary page
            // text, and the whole response is appended to the returned message.
            if (returnedString.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadGeneralInfo: " + returnedString, "None");
                return "Error: " + returnedString;
            }

            // This check is reached only when the text has no "error" in it. A timeout message
            // that also contains that word is reported by the previous branch, with its full text.
            if (returnedString.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadGeneralInfo - " + returnedString, "None");
                return "Error: time out";
            }

            // Only an exact empty string is replaced; FriendlyName then falls back to PrinterID,
            // for example "" becomes the printer's ID.
            if (this.GeneralInfo.FriendlyName == "")
                this.GeneralInfo.FriendlyName = this.GeneralInfo.PrinterID;

            // The serial number is updated only when GetSerialNumber returns something non-empty,
            // so an empty result keeps the earlier value.
            string serialNumber = GetSerialNumber();
            if (serialNumber != "")
                this.GeneralInfo.SerialNumber = serialNumber;
            // The wired MAC address is cut from the status HTML by the "MAC Address" label and the
            // div markup around its value; the location and administrator name below use the same
            // pattern with their own labels.
            this.GeneralInfo.MACAddressWired = Mivolix.Tools.Tools.GetSubString(returnedString, "MAC Address", "white-space\">", "</div>");
            // This page provides no wireless MAC or Bluetooth address, so both are set to the
            // fixed text "n/a".
            this.GeneralInfo.MACAddressWireless = "n/a";
            this.GeneralInfo.BluetoothAddress = "n/a";
            // The firmware field comes from GetPackageVersion, not from this page.
            this.GeneralInfo.FirmwareVersion = GetPackageVersion();
            this.GeneralInfo.LocationName = Mivolix.Tools.Tools.GetSubString(returnedString, "Location", "white-space\">", "</div>");
            this.GeneralInfo.AdministratorName = Mivolix.Tools.Tools.GetSubString(returnedString, "Administrator Name", "white-space\">", "</div>");
            // The active connection is always reported as "Wired" by this method.
            this.GeneralInfo.ActiveConnection = "Wired";

            // The JSON is built by concatenation; the scraped location and administrator name are
            // inserted as JSON strings (escaped), the other values exactly as received.
            return "{ \"General\": { \"FriendlyName\": \"" + this.GeneralInfo.FriendlyName +
                "\", \"PrinterModel\": \"" + this.GeneralInfo.PrinterModel +
                "\", \"UIBModel\": \"" + this.GeneralInfo.UIBModel +
                "\", \"SerialNumber\": \"" + this.GeneralInfo.SerialNumber +
                "\", \"FirmwareVersion\": \"" + this.GeneralInfo.FirmwareVersion +
                "\", \"MACAddressWired\": \"" + this.GeneralInfo.MACAddressWired +
                "\", \"MACAddressWireless\": \"" + this.GeneralInfo.MACAddressWireless +
                "\", \"BluetoothAddress\": \"" + this.GeneralInfo.BluetoothAddress +
                "\", \"LocationName\": " + Newtonsoft.Json.JsonConvert.ToString(this.GeneralInfo.LocationName) +
                ", \"AdministratorName\": " + Newtonsoft.Json.JsonConvert.ToString(this.GeneralInfo.AdministratorName) +
                ", \"ActiveConnection\": \"" + this.GeneralInfo.ActiveConnection + "\" } }";

        }


        /// <summary>
        /// Builds a "WiredLan" JSON object from two pages: the IPv4 page first, then the DNS page.
        /// Each page gets the same three error checks as ReadGeneralInfo. A failure on either page
        /// returns only that page's error string, and the partial JSON already built is dropped.
        /// </summary>
        public override string ReadWiredLanSettings()
        {

            Configuration config = Configuration.Instance;

            WriteToLogFile("Reading TCP/IP settings from printer", "None");
            string returnedString = Mivolix.REST.REST.SendToPrinter
                 (Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/itcpipv4.htm",
                 "", this.UserName, this.Password, "Basic", 60000);

            if (string.IsNullOrEmpty(returnedString))
            {
                WriteToLogFile("ReadTCPIPSettings: Response is null or empty", "None");
                return "Error: no response.";
            }

            if (returnedString.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings: " + returnedString, "None");
                return "Error: " + returnedString;
            }

            if (returnedString.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings - " + returnedString, "None");
                return "Error: time out";
            }

            // Each value is taken from the IPv4 page by its row label and the text between value">
            // and </td>.
            string ipAddressSettingMethod = Mivolix.Tools.Tools.GetSubString(returnedString, ">Acquiring the IP Address<", "value\">", "</td>");
            string usingAPIPA = Mivolix.Tools.Tools.GetSubString(returnedString, "(APIPA)", "value\">", "</td>");
            string ipAddress = Mivolix.Tools.Tools.GetSubString(returnedString, ">IP Address</td>", "value\">", "</td>");
            string subnetMask = Mivolix.Tools.Tools.GetSubString(returnedString, ">Subnet Mask<", "value\">", "</td>");
            string gateway = Mivolix.Tools.Tools.GetSubString(returnedString, ">Default Gateway<", "value\">", "</td>");
            string usingARPPing = Mivolix.Tools.Tools.GetSubString(returnedString, "ARP + Ping<", "value\">", "</td>");

            // The string is left open and ends with ", " so the DNS fields can be appended before
            // the braces are closed. UsingAPIPA and UsingARPPing are inserted without quotes
            // because the page shows them as Enable or Disable, and the Replace calls at the end
            // turn those words into the JSON literals true and false.
            string jsonResult = "{ \"WiredLan\": { \"IPAddressSettingMethod\": \"" + ipAddressSettingMethod +
                "\", \"UsingAPIPA\": " + usingAPIPA +
                ", \"IPAddress\": \"" + ipAddress +
                "\", \"SubnetMask\": \"" + subnetMask +
                "\", \"DefaultGateway\": \"" + gateway +
                "\", \"UsingARPPing\": " + usingARPPing +
                ", ";

            // The DNS page is fetched only after the IPv4 page has passed every check.
            WriteToLogFile("Reading DNS settings from printer", "None");
            returnedString = Mivolix.REST.REST.SendToPrinter
                 (Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/cdns.htm",
                 "", this.UserName, this.Password, "Basic", 60000);

            if (string.IsNullOrEmpty(returnedString))
            {
                WriteToLogFile("ReadDNSSettings: Response is null or empty", "None");
                return "Error: no response.";
            }

            if (returnedString.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadDNSSettings: " + returnedString, "None");
                return "Error: " + returnedString;
            }

            if (returnedString.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadDNSSettings - " + returnedString, "None");
                return "Error: time out";
            }

            // The DNS method is the text of the selected option under its label. The three server
            // addresses come from the value attributes of the inputs named W_DS2, W_DS3 and W_DS4,
            // in that order.
            string dnsSettingMethod = Mivolix.Tools.Tools.GetSubString4(returnedString, ">Acquire DNS Server Address Automatically<", "<option SELECTED", ">", "</option>");
            string dnsServerIPAddress1 = Mivolix.Tools.Tools.GetSubString4(returnedString, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS2\"", "value=\"", "\"");
            string dnsServerIPAddress2 = Mivolix.Tools.Tools.GetSubString4(returnedString, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS3\"", "value=\"", "\"");
            string dnsServerIPAddress3 = Mivolix.Tools.Tools.GetSubString4(returnedString, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS4\"", "value=\"", "\"");

            // Any selected text containing "Enable" maps to Auto. Anything else, including an
            // empty scrape, maps to Manual.
            if (dnsSettingMethod.Contains("Enable"))
            {
                dnsSettingMethod = "Auto";
            }
            else
            {
                dnsSettingMethod = "Manual";
            }

            jsonResult = jsonResult + "\"DNSServerSettingMethod\": \"" + dnsSettingMethod +
                "\", \"DNSServerIPAddress1\": \"" + dnsServerIPAddress1 +
                "\", \"DNSServerIPAddress2\": \"" + dnsServerIPAddress2 +
                "\", \"DNSServerIPAddress3\": \"" + dnsServerIPAddress3 + "\" } }";

            // The replacements run across the whole assembled string and are ordinal and
            // case-sensitive. For example, "UsingAPIPA": Enable becomes "UsingAPIPA": true, while
            // a lowercase "enable" is left unchanged.
            jsonResult = jsonResult.Replace("Enable", "true");
            jsonResult = jsonResult.Replace("Disable", "false");

            return jsonResult;

        }


        /// <summary>
        /// Builds one "WirelessLan" JSON object from three pages in order: the wireless page, the
        /// IPv4 page and the DNS page. The TCP/IP and DNS parts are parsed the same way as in
        /// ReadWiredLanSettings. An error on any page returns that error alone and drops the JSON
        /// built so far.
        /// </summary>
        public override string ReadWirelessLanSettings()
        {

            Configuration config = Configuration.Instance;

            WriteToLogFile("Reading wireless general settings from printer", "None");
            string returnedString = Mivolix.REST.REST.SendToPrinter
                 (Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/cwireless.htm",
                 "", this.UserName, this.Password, "Basic", 60000);

            if (string.IsNullOrEmpty(returnedString))
            {
                WriteToLogFile("ReadWirelessGeneralSettings: Response is null or empty", "None");
                return "Error: no response.";
            }

            if (returnedString.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadWirelessGeneralSettings: " + returnedString, "None");
                return "Error: " + returnedString;
            }

            if (returnedString.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadWirelessGeneralSettings - " + returnedString, "None");
                return "Error: time out";
            }


            // Drop-down values are read from the selected option under each label, and text inputs
            // from their value attribute. The anonymous identity is read from the div text
            // instead.
            string networkMode = Mivolix.Tools.Tools.GetSubString4(returnedString, ">Network Mode<", "<option SELECTED", ">", "</option>");
            string ssid = Mivolix.Tools.Tools.GetSubString(returnedString, ">SSID<", "value=\"", "\"");
            string adhocChannel = Mivolix.Tools.Tools.GetSubString4(returnedString, ">Channel<", "<option SELECTED", ">", "</option>");
            string communicationStandard = Mivolix.Tools.Tools.GetSubString4(returnedString, ">Communication Standard<", "<option SELECTED", ">", "</option>");
            string authenticationMethod = Mivolix.Tools.Tools.GetSubString4(returnedString, ">Authentication Algorithm<", "<option SELECTED", ">", "</option>");
            string encryptionMethod = Mivolix.Tools.Tools.GetSubString4(returnedString, ">Encryption Type<", "<option SELECTED", ">", "</option>");
            string defaultWEPKey = Mivolix.Tools.Tools.GetSubString4(returnedString, ">Default WEP Key<", "<option SELECTED", ">", "</option>");
            string wepKey1 = Mivolix.Tools.Tools.GetSubString(returnedString, ">WEP Key1<", "value=\"", "\"");
            string wepKey2 = Mivolix.Tools.Tools.GetSubString(returnedString, ">WEP Key2<", "value=\"", "\"");
            string wepKey3 = Mivolix.Tools.Tools.GetSubString(returnedString, ">WEP Key3<", "value=\"", "\"");
            string wepKey4 = Mivolix.Tools.Tools.GetSubString(returnedString, ">WEP Key4<", "value=\"", "\"");
            string presharedKey = Mivolix.Tools.Tools.GetSubString(returnedString, ">WPA Pre-Shared Key<", "value=\"", "\"");
            string eapMethod = Mivolix.Tools.Tools.GetSubString4(returnedString, ">EAP Type<", "<option SELECTED", ">", "</option>");
            string eapIdentity = Mivolix.Tools.Tools.GetSubString(returnedString, ">User ID<", "value=\"", "\"");
            string peapPassword = Mivolix.Tools.Tools.GetSubString(returnedString, ">Password<", "value=\"", "\"");
            string eapCaCert = Mivolix.Tools.Tools.GetSubString4(returnedString, ">CA Certificate<", "<option SELECTED", ">", "</option>");
            string eapClCert = Mivolix.Tools.Tools.GetSubString4(returnedString, ">Client Certificate<", "<option SELECTED", ">", "</option>");
            string eapAnonymousIdentity = Mivolix.Tools.Tools.GetSubString(returnedString, "Anonymous Name", "white-space\">", "</div>");

            // The checks are independent ifs, so a later match overrides an earlier one and the
            // highest digit present wins. For example, "WEP Key 2" gives 2, and text with no digit
            // from 1 to 4 keeps the default 1.
            int defaultWEPKeyNumber = 1;
            if (defaultWEPKey.Contains("1"))
            {
                defaultWEPKeyNumber = 1;
            }
            if (defaultWEPKey.Contains("2"))
            {
                defaultWEPKeyNumber = 2;
            }
            if (defaultWEPKey.Contains("3"))
            {
                defaultWEPKeyNumber = 3;
            }
            if (defaultWEPKey.Contains("4"))
            {
                defaultWEPKeyNumber = 4;
            }

            // AdhocChannel is inserted unquoted, so it becomes a JSON number when the page gives
            // digits. DefaultWEPKey is the integer worked out above. The dongle versions come from
            // the values already held in GeneralInfo, not from these pages. The string ends with
            // ", " so the TCP/IP fields can follow.
            string jsonResult = "{ \"WirelessLan\": { \"NetworkMode\": \"" + networkMode +
                "\", \"SSID\": \"" + ssid +
                "\", \"AdhocChannel\": " + adhocChannel +
                ", \"CommunicationStandard\": \"" + communicationStandard +
                "\", \"AuthenticationMethod\": \"" + authenticationMethod +
                "\", \"EncryptionMethod\": \"" + encryptionMethod +
                "\", \"DefaultWEPKey\": " + defaultWEPKeyNumber.ToString() +
                ", \"WEPKey1\": \"" + wepKey1 +
                "\", \"WEPKey2\": \"" + wepKey2 +
                "\", \"WEPKey3\": \"" + wepKey3 +
                "\", \"WEPKey4\": \"" + wepKey4 +
                "\", \"PresharedKey\": \"" + presharedKey +
                "\", \"EapMethod\": \"" + eapMethod +
                "\", \"EapIdentity\": \"" + eapIdentity +
                "\", \"PeapPassword\": \"" + peapPassword +
                "\", \"EapCaCert\": \"" + eapCaCert +
                "\", \"EapClCert\": \"" + eapClCert +
                "\", \"EapAnonymousIdentity\": \"" + eapAnonymousIdentity +
                "\", \"DongleHardwareVersion\": \"" + GeneralInfo.WiFiDongleHardwareVersion +
                "\", \"DongleSoftwareVersion\": \"" + GeneralInfo.WiFiDongleSoftwareVersion +
                "\", ";

            // This is the same IPv4 page that the wired read uses, fetched again here.
            WriteToLogFile("Reading TCP/IP settings from printer", "None");
            returnedString = Mivolix.REST.REST.SendToPrinter
                 (Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/itcpipv4.htm",
                 "", this.UserName, this.Password, "Basic", 60000);

            if (string.IsNullOrEmpty(returnedString))
            {
                WriteToLogFile("ReadTCPIPSettings: Response is null or empty", "None");
                return "Error: no response.";
            }

            if (returnedString.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings: " + returnedString, "None");
                return "Error: " + returnedString;
            }

            if (returnedString.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings - " + returnedString, "None");
                return "Error: time out";
            }

            // These values are extracted exactly as in ReadWiredLanSettings, and APIPA and
            // ARP/Ping are again left unquoted for the replacements at the end.
            string ipAddressSettingMethod = Mivolix.Tools.Tools.GetSubString(returnedString, ">Acquiring the IP Address<", "value\">", "</td>");
            string usingAPIPA = Mivolix.Tools.Tools.GetSubString(returnedString, "(APIPA)", "value\">", "</td>");
            string ipAddress = Mivolix.Tools.Tools.GetSubString(returnedString, ">IP Address</td>", "value\">", "</td>");
            string subnetMask = Mivolix.Tools.Tools.GetSubString(returnedString, ">Subnet Mask<", "value\">", "</td>");
            string gateway = Mivolix.Tools.Tools.GetSubString(returnedString, ">Default Gateway<", "value\">", "</td>");
            string usingARPPing = Mivolix.Tools.Tools.GetSubString(returnedString, "ARP + Ping<", "value\">", "</td>");

            jsonResult = jsonResult + "\"IPAddressSettingMethod\": \"" + ipAddressSettingMethod +
                "\", \"UsingAPIPA\": " + usingAPIPA +
                ", \"IPAddress\": \"" + ipAddress +
                "\", \"SubnetMask\": \"" + subnetMask +
                "\", \"DefaultGateway\": \"" + gateway +
                "\", \"UsingARPPing\": " + usingARPPing +
                ", ";

            WriteToLogFile("Reading DNS settings from printer", "None");
            returnedString = Mivolix.REST.REST.SendToPrinter
                 (Mivolix.REST.REST.HTTPVerbs.GET, this.GeneralInfo.IPAddress + "/cdns.htm",
                 "", this.UserName, this.Password, "Basic", 60000);

            if (string.IsNullOrEmpty(returnedString))
            {
                WriteToLogFile("ReadDNSSettings: Response is null or empty", "None");
                return "Error: no response.";
            }

            if (returnedString.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadDNSSettings: " + returnedString, "None");
                return "Error: " + returnedString;
            }

            if (returnedString.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadDNSSettings - " + returnedString, "None");
                return "Error: time out";
            }

            // The DNS method becomes Auto or Manual by the same "Enable" test as in the wired
            // read.
            string dnsSettingMethod = Mivolix.Tools.Tools.GetSubString4(returnedString, ">Acquire DNS Server Address Automatically<", "<option SELECTED", ">", "</option>");
            string dnsServerIPAddress1 = Mivolix.Tools.Tools.GetSubString4(returnedString, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS2\"", "value=\"", "\"");
            string dnsServerIPAddress2 = Mivolix.Tools.Tools.GetSubString4(returnedString, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS3\"", "value=\"", "\"");
            string dnsServerIPAddress3 = Mivolix.Tools.Tools.GetSubString4(returnedString, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS4\"", "value=\"", "\"");

            if (dnsSettingMethod.Contains("Enable"))
            {
                dnsSettingMethod = "Auto";
            }
            else
            {
                dnsSettingMethod = "Manual";
            }

            // This closes both the inner and outer braces that were opened when jsonResult was
            // first built.
            jsonResult = jsonResult + "\"DNSServerSettingMethod\": \"" + dnsSettingMethod +
                "\", \"DNSServerIPAddress1\": \"" + dnsServerIPAddress1 +
                "\", \"DNSServerIPAddress2\": \"" + dnsServerIPAddress2 +
                "\", \"DNSServerIPAddress3\": \"" + dnsServerIPAddress3 +
                "\" } }";

            // The Enable/Disable replacement covers every field gathered from all three pages.
            jsonResult = jsonResult.Replace("Enable", "true");
            jsonResult = jsonResult.Replace("Disable", "false");

            return jsonResult;

        }


        /// <summary>
        /// Sends the wired TCP/IP settings in one POST to set_tcpip_wired.cgi. With Manual, the
        /// address, mask, gateway and three DNS servers are sent. With any other method, Auto is
        /// sent along with the APIPA choice, and the DNS servers only when the DNS method is
        /// Manual. Values are concatenated without URL escaping. Returns 0 only when the response
        /// contains "Setting changes have been accepted".
        /// </summary>
        public override int WriteWiredLanSettingsToPrinter(string ipAddressSettingMethod, string usingAPIPA,
            string ipAddress, string subnetMask, string gateway, string usingARPPing,
            string dnsServerSettingMethod, string dnsServerIPAddress1, string dnsServerIPAddress2, string dnsServerIPAddress3)
        {

            string postData = "";

            // Only the exact string "Manual" selects this branch; every other value, including
            // "manual", takes the Auto path.
            if (ipAddressSettingMethod == "Manual")
            {
                postData = "IPAddressSettingMethod=Manual";
                postData += "&IPAddress=" + ipAddress;
                postData += "&SubnetMask=" + subnetMask;
                postData += "&Gateway=" + gateway;
                postData += "&DNSServerIPAddress1=" + dnsServerIPAddress1;
                postData += "&DNSServerIPAddress2=" + dnsServerIPAddress2;
                postData += "&DNSServerIPAddress3=" + dnsServerIPAddress3;
            }
            else //Auto
            {
                postData = "IPAddressSettingMethod=Auto";

                // Only the exact string "True" enables APIPA; "true", "Enable" or null all send
                // Disable. The wireless writer decides this differently, by the first letter of
                // the value.
                if (usingAPIPA == "True")
                {
                    postData += "&APIPA=Enable";
                }
                else
                {
                    postData += "&APIPA=Disable";
                }

                if (dnsServerSettingMethod == "Manual")
                {
                    postData += "&DNSServerSettingMethod=Manual";
                    postData += "&DNSServerIPAddress1=" + dnsServerIPAddress1;
                    postData += "&DNSServerIPAddress2=" + dnsServerIPAddress2;
                    postData += "&DNSServerIPAddress3=" + dnsServerIPAddress3;
                }
                else
                {
                    postData += "&DNSServerSettingMethod=Auto";
                }
            }

            int retVal = -1;

            string returnMsg = Mivolix.REST.REST.SendToPrinter
                (Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/set_tcpip_wired.cgi",
                postData, this.UserName, this.Password, "Digest", 60000);

            // All three response checks use ordinal-free, case-sensitive IndexOf on the raw
            // response text.
            if (returnMsg.IndexOf("Setting changes have been accepted") > -1)
            {
                WriteToLogFile("Writing general wireless settings succeeded.", "None");
                retVal = 0;

            }
            else if (returnMsg.IndexOf("Operation has failed") > -1)
            {
                // A response that reports failure is reduced to its error message by
                // Printer.GetErrorMessage.
                WriteToLogFile("Error writing general wireless settings to the printer: " + Printer.GetErrorMessage(returnMsg), "None");
            }
            else
            {
                // Any other response is logged as the page's text with the HTML stripped; retVal
                // stays -1 on both failure paths.
                WriteToLogFile("Error writing general wireless settings to the printer: " + Mivolix.Tools.Tools.ExtractTextFromHTML(returnMsg), "None");
            }

            return retVal;

        }


        /// <summary>
        /// Writes the wireless security settings first and the wireless TCP/IP settings second.
        /// Because &amp;&amp; short-circuits, the TCP/IP request is sent only if the first write
        /// returned 0. If the first write succeeds and the second fails, the method returns -1 even
        /// though the security settings are already on the printer.
        /// </summary>
        public override int WriteWirelessLanSettingsToPrinter(string networkMode,
            string ssid, string adhocChannel, string communicationStandard, string authenticationMethod, string encryptionMethod,
            string defaultWEPKey, string wepKey1, string wepKey2, string wepKey3, string wepKey4, string presharedKey,
            string eapMethod, string eapIdentity, string peapPassword, string eapCaCert, string eapClCert, string eapAnonymousIdentity,
            //TCPIP settings
            string ipAddressSettingMethod, string usingAPIPA,
            string ipAddress, string subnetMask, string gateway, string usingARPPing,
            string dnsServerSettingMethod, string dnsServerIPAddress1, string dnsServerIPAddress2, string dnsServerIPAddress3)
        {


            if (WriteWirelessGeneralSettings(networkMode, ssid, adhocChannel,
            communicationStandard, authenticationMethod, encryptionMethod,
            defaultWEPKey, wepKey1, wepKey2, wepKey3, wepKey4, presharedKey,
            eapMethod, eapIdentity, peapPassword, eapCaCert, eapClCert, eapAnonymousIdentity) == 0 &&
                WriteWirelessTCPIPSettings(ipAddressSettingMethod, usingAPIPA,
                ipAddress, subnetMask, gateway, usingARPPing,dnsServerSettingMethod,
                dnsServerIPAddress1, dnsServerIPAddress2, dnsServerIPAddress3) == 0)
            {

                return 0;

            }
            else
            {
                return -1;
            }

        }


        /// <summary>
        /// Builds and posts the wireless network and security form to set_general_wireless.cgi. The
        /// authentication method actually sent is derived from encryptionMethod, which overrides
        /// the authenticationMethod argument whenever one of the known patterns matches. Returns 0
        /// only when the response contains "Operation is complete".
        /// </summary>
        private int WriteWirelessGeneralSettings(string networkMode,
            string ssid, string adhocChannel, string communicationStandard, string authenticationMethod, string encryptionMethod,
            string defaultWEPKey, string wepKey1, string wepKey2, string wepKey3, string wepKey4, string presharedKey,
            string eapMethod, string eapIdentity, string peapPassword, string eapCaCert, string eapClCert, string eapAnonymousIdentity)
        {

            int retVal = -1;
            string postData = "";
            string returnMsg = "";
            Configuration config = Configuration.Instance;

            WriteToLogFile("Writing wireless general settings to printer", "None");

            postData = "NetworkMode=" + networkMode;
            postData += "&SSID=" + Uri.EscapeDataString(ssid);
            // The channel is sent only when the mode is exactly "Adhoc".
            if (networkMode == "Adhoc")
            {
                postData += "&AdhocChannel=" + adhocChannel;
            }
            // CommunicationStandard and the values that can hold any text are URL-escaped; the
            // fixed words go as given.
            postData += "&CommunicationStandard=" + Uri.EscapeDataString(communicationStandard);

            // The patterns are tested in order and the first match wins. For example, "WPA2-PSK
            // (AES)" contains PSK and AES, so it sends WPA2PSK with AES. If nothing matches, the
            // caller's authenticationMethod is sent with the encryption type None, and "None" must
            // match exactly.
            string encryptionType = "None";
            if (encryptionMethod == "None")
            {
                authenticationMethod = "OpenSystem";
                encryptionType = "None";
            }
            else if (encryptionMethod.Contains("WEP"))
            {
                authenticationMethod = "SharedKey";
                encryptionType = "WEP";
            }
            else if (encryptionMethod.Contains("PSK") && encryptionMethod.Contains("TKIP"))
            {
                authenticationMethod = "WPAPSK";
                encryptionType = "TKIP";
            }
            else if (encryptionMethod.Contains("PSK") && encryptionMethod.Contains("AES"))
            {
                authenticationMethod = "WPA2PSK";
                encryptionType = "AES";
            }
            else if (encryptionMethod.Contains("Enterprise") && encryptionMethod.Contains("TKIP"))
            {
                authenticationMethod = "WPAWPA2Enterprise";
                encryptionType = "TKIP";
            }
            else if (encryptionMethod.Contains("Enterprise") && encryptionMethod.Contains("AES"))
            {
                authenticationMethod = "WPAWPA2Enterprise";
                encryptionType = "AES";
            }

            postData += "&AuthenticationMethod=" + authenticationMethod;
            postData += "&EncryptionMethod=" + encryptionType;

            // A default key is chosen by the first digit found in the order 1, 2, 3, 4; for
            // example, "Key 34" sends WEPKey3. If none of those digits is present, no
            // DefaultWEPKey field is sent, but all four keys still are. The reader resolves the
            // same text differently, by taking the highest digit.
            if (encryptionMethod.Contains("WEP"))
            {
                if (defaultWEPKey.ToLower().Contains("1"))
                {
                    postData += "&DefaultWEPKey=WEPKey1";
                }
                else if (defaultWEPKey.ToLower().Contains("2"))
                {
                    postData += "&DefaultWEPKey=WEPKey2";
                }
                else if (defaultWEPKey.ToLower().Contains("3"))
                {
                    postData += "&DefaultWEPKey=WEPKey3";
                }
                else if (defaultWEPKey.ToLower().Contains("4"))
                {
                    postData += "&DefaultWEPKey=WEPKey4";
                }
                // Uri.EscapeDataString throws ArgumentNullException on null, so every value
                // escaped in this method must be a string and may not be null; pass an empty
                // string when there is no value.
                postData += "&WEPKey1=" + Uri.EscapeDataString(wepKey1);
                postData += "&WEPKey2=" + Uri.EscapeDataString(wepKey2);
                postData += "&WEPKey3=" + Uri.EscapeDataString(wepKey3);
                postData += "&WEPKey4=" + Uri.EscapeDataString(wepKey4);
            }

            // This test uses the authentication method worked out above, so the preshared key is
            // sent only for the two PSK mappings.
            if (authenticationMethod == "WPAPSK" || authenticationMethod == "WPA2PSK")
            {
                postData += "&PresharedKey=" + Uri.EscapeDataString(presharedKey);
            }

            // The EAP fields are sent for every security mode. An empty or null method is sent as
            // EAPTLS.
            if (string.IsNullOrEmpty(eapMethod))
            {
                postData += "&EapMethod=EAPTLS";
            }
            else
            {
                postData += "&EapMethod=" + Uri.EscapeDataString(eapMethod);
            }

            postData += "&EapIdentity=" + Uri.EscapeDataString(eapIdentity);
            postData += "&PeapPassword=" + Uri.EscapeDataString(peapPassword);
            
            // An empty certificate name is sent as the literal noCLcert, for both the CA
            // certificate and the client certificate.
            if (string.IsNullOrEmpty(eapCaCert))
            {
                postData += "&EapCaCerts=noCLcert";
            }
            else
            {
                postData += "&EapCaCerts=" + Uri.EscapeDataString(eapCaCert);
            }
            
            if (string.IsNullOrEmpty(eapClCert))
            {
                postData += "&EapClCerts=noCLcert";
            }
            else
            {
                postData += "&EapClCerts=" + Uri.EscapeDataString(eapClCert);
            }
            
            postData += "&EapAnonymousIdentity=" + Uri.EscapeDataString(eapAnonymousIdentity);

            returnMsg = Mivolix.REST.REST.SendToPrinter
                (Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/set_general_wireless.cgi",
                postData, this.UserName, this.Password, "Digest", 60000);

            // This endpoint's success phrase, "Operation is complete", differs from the one
            // checked by the two TCP/IP writers.
            if (returnMsg.IndexOf("Operation is complete") > -1)
            {
                WriteToLogFile("Writing general wireless settings succeeded.", "None");
                retVal = 0;

            }
            else if (returnMsg.IndexOf("Operation has failed") > -1)
            {
                WriteToLogFile("Error writing general wireless settings to the printer: " + Printer.GetErrorMessage(returnMsg), "None");
            }
            else
            {
                WriteToLogFile("Error writing general wireless settings to the printer: " + Mivolix.Tools.Tools.ExtractTextFromHTML(returnMsg), "None");
            }

            return retVal;

        }


        /// <summary>
        /// Posts the wireless TCP/IP form to set_tcpip_wireless.cgi. Unlike the wired writer, it
        /// sends ipAddressSettingMethod and dnsServerSettingMethod exactly as given instead of
        /// normalizing them to Manual or Auto. Returns 0 only when the response contains "Setting
        /// changes have been accepted".
        /// </summary>
        private int WriteWirelessTCPIPSettings(string ipAddressSettingMethod, string usingAPIPA,
            string ipAddress, string subnetMask, string gateway, string usingARPPing,
            string dnsServerSettingMethod, string dnsServerIPAddress1, string dnsServerIPAddress2, string dnsServerIPAddress3)
        {

            int retVal = -1;
            string postData = "";
            Configuration config = Configuration.Instance;

            WriteToLogFile("Writing wireless TCP/IP settings to printer", "None");

            postData = "IPAddressSettingMethod=" + ipAddressSettingMethod;

            // With Manual, the static address and all three DNS servers are sent, and the APIPA
            // and DNS method fields are left out.
            if (ipAddressSettingMethod == "Manual")
            {
                postData += "&IPAddress=" + ipAddress;
                postData += "&SubnetMask=" + subnetMask;
                postData += "&Gateway=" + gateway;
                postData += "&DNSServerIPAddress1=" + dnsServerIPAddress1;
                postData += "&DNSServerIPAddress2=" + dnsServerIPAddress2;
                postData += "&DNSServerIPAddress3=" + dnsServerIPAddress3;
            }
            else
            {
                // Any value whose first letter is D, d, F or f ("Disable", "False") sends Disable.
                // Everything else, including "True", "Enable" or an empty string, sends Enable.
                if (usingAPIPA.IndexOf("D", StringComparison.CurrentCultureIgnoreCase) == 0 || usingAPIPA.IndexOf("F", StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    postData += "&APIPA=Disable";
                }
                else
                {
                    postData += "&APIPA=Enable";
                }

                // The DNS method goes out as given, and the server addresses are added only when
                // it is exactly "Manual".
                postData += "&DNSServerSettingMethod=" + dnsServerSettingMethod;

                if (dnsServerSettingMethod == "Manual")
                {
                    postData += "&DNSServerIPAddress1=" + dnsServerIPAddress1;
                    postData += "&DNSServerIPAddress2=" + dnsServerIPAddress2;
                    postData += "&DNSServerIPAddress3=" + dnsServerIPAddress3;
                }
            }

            // This is a Digest-authenticated POST with a 60000 ms timeout, like the other write
            // requests.
            string returnMsg = Mivolix.REST.REST.SendToPrinter
                (Mivolix.REST.REST.HTTPVerbs.POST, this.GeneralInfo.IPAddress + "/set_tcpip_wireless.cgi",
                postData, this.UserName, this.Password, "Digest", 60000);

            if (returnMsg.IndexOf("Setting changes have been accepted") > -1)
            {
                WriteToLogFile("Writing wireless TCP/IP settings succeeded.", "None");
                retVal = 0;
            }
            else if (returnMsg.IndexOf("Operation has failed") > -1)
            {
                // A failure is logged either through GetErrorMessage or as the stripped HTML text;
                // retVal stays -1 in both cases.
                WriteToLogFile("Error writing wireless TCP/IP settings to the printer: " + Printer.GetErrorMessage(returnMsg), "None");
            }
            else
            {
                WriteToLogFile("Error writing wireless TCP/IP settings to the printer: " + Mivolix.Tools.Tools.ExtractTextFromHTML(returnMsg), "None");
            }

            return retVal;

        }

    }
}
