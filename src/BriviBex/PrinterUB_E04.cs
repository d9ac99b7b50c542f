/*
 * Drives one printer model through its built-in web server and a raw EscPos connection. Reads
 * fetch status and settings pages with authenticated GET requests through REST.SendToPrinter.
 * Values are pulled out of the returned HTML with Tools.GetSubString or GetSubString4 and joined
 * by hand into JSON strings. Writes put form fields into the query string of a CGI GET request,
 * and an "OK" substring in the reply means success. Wired and wireless writes run their TCP/IP and
 * DNS steps (wireless runs a general step first) and call ResetPrinter only when every step
 * returned 0. The stored Password goes through AESEncryption with this class's salt and IV.
 */
using System;
using System.Net;
using System.Threading;
using System.IO.Ports;
using Mivolix.REST;
using Mivolix.Tools;
using Mivolix.Encryption;
using Mivolix.EscPos;

namespace BriviBex
{
    /// <summary>
    /// Int-returning members use 0 for success and -1 for failure. String readers return either a
    /// JSON text or a string starting with "Error:". Every HTTP request here uses Basic
    /// authentication and a 60000 timeout.
    /// </summary>
    public sealed class PrinterUB_E04 : Printer
    {
        /// <summary>
        /// Salt passed to every AESEncryption.Encrypt and Decrypt call in this class, always with
        /// the same trailing arguments. A value encrypted with one set of these arguments must be
        /// decrypted with the same set, so changing any of them leaves passwords stored earlier
        /// unreadable.
        /// </summary>
        private const string PasswordSalt = "SALT_PLACEHOLDER";
        /// <summary>
        /// Initialization vector paired with PasswordSalt in every AESEncryption call. It falls
        /// under the same rule: Encrypt and Decrypt must receive identical values.
        /// </summary>
        private const string InitialVector = "IV_PLACEHOLDER16";

        /// <summary>
        /// Adds no state of its own; address, ID and status all go to the base Printer.
        /// </summary>
        public PrinterUB_E04(string ipAddress, string printerID, PrinterStatus status) : base(ipAddress, printerID, status)
        { }
        /// <summary>
        /// Sends the current password, decrypted from the stored Password, as W_TN1 and the new
        /// password twice as W_TN2 and W_TN3 to change_pas.cgi. Only a reply containing "OK"
        /// replaces the stored Password, so on failure the stored value still matches the device.
        /// This method sets m_IsUpdated but does not save the printer record itself.
        /// FactoryResetPrinter does that through Database.Instance.UpdatePrinter after calling it.
        /// </summary>
        public override int WritePasswordToPrinter(string newPassword)
        {
            int retCode = -1;
            string postData = "";
            Configuration config = Configuration.Instance;
            string html = "";

            // The old password goes into the query string in plain form, so it has to be decrypted
            // first. EncodeQueryValue escapes all three values, so an "&" or "=" in a password
            // cannot split the fields: "a&b" is sent as "a%26b".
            postData = "W_TN1=" + EncodeQueryValue(AESEncryption.Decrypt(
                            Password,
                            REST.PasswordKey,
                            PasswordSalt,
                            "SHA1",
                            2,
                            InitialVector,
                            256)) + "&W_TN2=" + EncodeQueryValue(newPassword) + "&W_TN3=" + EncodeQueryValue(newPassword);

            // The request still authenticates with the stored Password, because the device has not
            // changed it yet.
            html = REST.SendToPrinter(
                            REST.HTTPVerbs.GET,
                            GeneralInfo.IPAddress + "/change_pas.cgi?" + postData,
                            "",
                            UserName,
                            Password,
                            "Basic",
                            60000);

            // Any "OK" anywhere in the reply counts as success, and anything else, including an
            // empty reply, goes to the error branch with the raw reply logged.
            if (html.IndexOf("OK") > -1)     // the request was processed
            {
                WriteToLogFile("Password change was successful.", "None");
                // The Password is re-encrypted only after the device confirms, so the next request
                // authenticates with the password the device now expects.
                Password = AESEncryption.Encrypt(newPassword,
                                                REST.PasswordKey,
                                                PasswordSalt,
                                                "SHA1",
                                                2,
                                                InitialVector,
                                                256);
                // Marks the in-memory printer data as changed for the base class.
                m_IsUpdated = true;     // set the update flag in the base class
                retCode = 0;
            }
            else
            {
                WriteToLogFile("Error changing the password: " + html, "None");
                retCode = -1;
            }
            return retCode;
        }
        /// <summary>
        /// Opens an EscPos connection to the printer's IP address and sends two fixed byte
        /// sequences 100 ms apart. Each step runs only if the previous one returned 0, so the
        /// result is the code of the first step that failed or 0. Any exception gives -1.
        /// </summary>
        public override int ResetPrinter()
        {
            int retCode = -1;

            try
            {
                EscPos escPos = new EscPos(GeneralInfo.IPAddress);
                // A nonzero code here skips both sends, but closePrinter below still runs.
                retCode = escPos.openPrinter();

                // First sequence, sent as is.
                byte[] enterSettingMode = new byte[] {
                    0x1D,
                    0x28,
                    0x45,
                    0x03,
                    0x00,
                    0x01,
                    0x49,
                    0x4E
                };

                // Sent only when the connection opened with code 0.
                if (retCode == 0)
                {
                    retCode = escPos.sendData(enterSettingMode);
                }
                // This pause runs whether or not the first send succeeded, and keeps the two
                // sequences 100 ms apart.
                Thread.Sleep(100);

                // Second sequence, sent only after the first was accepted.
                byte[] leaveSettingMode = new byte[] {
                    0x1D,
                    0x28,
                    0x45,
                    0x04,
                    0x00,
                    0x02,
                    0x4F,
                    0x55,
                    0x54
                };

                // retCode is still 0 here only if both the open and the first send returned 0.
                if (retCode == 0)
                {
                    retCode = escPos.sendData(leaveSettingMode);
                }
                // Runs after both success and failed sends. It is skipped only when an exception
                // jumps to the catch block.
                escPos.closePrinter();
            }
            catch
            {
                // Exceptions from opening, sending or closing all become -1.
                retCode = -1;
            }

            return retCode;
        }
        /// <summary>
        /// Sets the device password to a fixed default and saves the record, then requests
        /// factory_reset.cgi with a freshly encrypted fixed user name and the current Password. The
        /// base-class m_PrinterIsResetting flag makes an overlapping call on the same instance
        /// return 0 at once without doing anything.
        /// </summary>
        public override int FactoryResetPrinter()
        {
            int retCode = -1;
            Configuration config = Configuration.Instance;

            // A second call made while a reset is running gets 0, the same code as a completed
            // reset.
            if (m_PrinterIsResetting)
            {
                WriteToLogFile("Factory-reset is already running. Ignoring this one.", "None");
                // Leaves the running reset and its flag untouched.
                return 0;
            }
            else
            {
                // Set before any request, so calls made while this one waits on the network take
                // the branch above.
                m_PrinterIsResetting = true;
                // If the password change fails, the reset still goes ahead, authenticating with
                // the unchanged stored Password.
                if (WritePasswordToPrinter("mivolix") == 0)
                {
                    // Stores the default password in the same encrypted form
                    // WritePasswordToPrinter uses.
                    Password = AESEncryption.Encrypt("mivolix",
                                                REST.PasswordKey,
                                                PasswordSalt,
                                                "SHA1",
                                                2,
                                                InitialVector,
                                                256);
                    // Saves the printer record right after the change, before the reset request,
                    // so the stored password matches the device even if the reset then fails.
                    Database.Instance.UpdatePrinter(this);
                }

                string html = "";
                // Built with REST.UserNameKey from a fixed name instead of the stored UserName, so
                // the reset authenticates with that name whatever user name is stored.
                string encodedUserName = AESEncryption.Encrypt("mivolix",
                                                REST.UserNameKey,
                                                PasswordSalt,
                                                "SHA1",
                                                2,
                                                InitialVector,
                                                256);
                // Password here is the default set above, or the old value if that change failed.
                html = REST.SendToPrinter(
                        REST.HTTPVerbs.GET,
                        GeneralInfo.IPAddress + "/factory_reset.cgi",
                        "",
                        encodedUserName,
                        Password,
                        "Basic",
                        60000);

                // The same "OK" substring test as the other writers.
                if (html.IndexOf("OK") > -1)
                {
                    WriteToLogFile("Factory-reset done.", "None");
                    retCode = 0;
                }
                else
                {
                    WriteToLogFile("Error during factory-reset: " + html, "None");
                    retCode = -1;
                }
                // Cleared on both the success and the error outcome, before returning.
                m_PrinterIsResetting = false;
                return retCode;
            }
        }

        /// <summary>
        /// Fetches istatus.htm and checks the reply in a fixed order: empty, then "Error", then
        /// "timed out". Otherwise it fills GeneralInfo from the page and from helper calls and
        /// returns the result as a JSON object under "General".
        /// </summary>
        public override string ReadGeneralInfo()
        {
            Configuration config = Configuration.Instance;
            WriteToLogFile("Reading general info from printer", "None");
            string html = REST.SendToPrinter(
                                REST.HTTPVerbs.GET,
                                GeneralInfo.IPAddress + "/istatus.htm",
                                "",
                                UserName,
                                Password,
                                "Basic",
                                60000);
            // Both text checks ignore case. A reply containing "error" anywhere, even in normal
            // page text, is reported as an error, and the "timed out" test is reached only when no
            // "error" appears.
            if (string.IsNullOrEmpty(html))
            {
                WriteToLogFile("ReadGeneralInfo: Response is null or empty", "None");
                return "Error: no response.";
            }
            else if (html.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadGeneralInfo: " + html, "None");
                return "Error: " + html;
            }
            else if (html.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadGeneralInfo - " + html, "None");
                return "Error: time out";
            }
            else
            {
                // A printer without a friendly name takes its PrinterID, e.g. ID "P12" gives
                // FriendlyName "P12".
                if (GeneralInfo.FriendlyName == "")
                {
                    GeneralInfo.FriendlyName = GeneralInfo.PrinterID;
                }

                // An empty result keeps whatever serial number GeneralInfo already had.
                string serialNumber = GetSerialNumber();
                if (serialNumber != "")
                {
                    GeneralInfo.SerialNumber = serialNumber;
                }

                // The value is taken from the text between the "white-space\">" marker and
                // "</div>" that come after the "MAC Address" label.
                GeneralInfo.MACAddressWired = Tools.GetSubString(html, "MAC Address", "white-space\">", "</div>");
                // These three fields are not read from the page; they are set to fixed values
                // every time.
                GeneralInfo.MACAddressWireless = "n/a";
                GeneralInfo.BluetoothAddress = "n/a";
                // The firmware version comes from GetPackageVersion, not from the status page.
                GeneralInfo.FirmwareVersion = GetPackageVersion();
                // Location and administrator name are scraped the same way as the MAC address.
                GeneralInfo.LocationName = Tools.GetSubString(html, "Location", "white-space\">", "</div>");
                GeneralInfo.AdministratorName = Tools.GetSubString(html, "Administrator Name", "white-space\">", "</div>");
                GeneralInfo.ActiveConnection = "Wired";

                // JsonConvert.ToString adds its own quotes and escapes its input, which is why
                // LocationName and AdministratorName have no literal quotes around them. The other
                // values go between literal quotes as scraped.
                return "{ \"General\": { " +
                "\"FriendlyName\": \"" + GeneralInfo.FriendlyName + "\", " +
                "\"PrinterModel\": \"" + GeneralInfo.PrinterModel + "\", " +
                "\"UIBModel\": \"" + GeneralInfo.UIBModel + "\", " +
                "\"SerialNumber\": \"" + GeneralInfo.SerialNumber + "\", " +
                "\"FirmwareVersion\": \"" + GeneralInfo.FirmwareVersion + "\", " +
                "\"MACAddressWired\": \"" + GeneralInfo.MACAddressWired + "\", " +
                "\"MACAddressWireless\": \"" + GeneralInfo.MACAddressWireless + "\", " +
                "\"BluetoothAddress\": \"" + GeneralInfo.BluetoothAddress + "\", " +
                "\"LocationName\": " + Newtonsoft.Json.JsonConvert.ToString(GeneralInfo.LocationName) + ", " +
                "\"AdministratorName\": " + Newtonsoft.Json.JsonConvert.ToString(GeneralInfo.AdministratorName) + ", " +
                "\"ActiveConnection\": \"" + GeneralInfo.ActiveConnection + "\"" +
                " } }";
            }
        }

        /// <summary>
        /// Reads itcpipv4.htm for TCP/IP values and then cdns.htm for DNS values, and merges both
        /// into one "WiredLan" JSON object. If either request fails the checks, the method returns
        /// that error string and discards what was already built.
        /// </summary>
        public override string ReadWiredLanSettings()
        {
            Configuration config = Configuration.Instance;
            WriteToLogFile("Reading TCP/IP settings from printer", "None");

            string html = REST.SendToPrinter(
                                REST.HTTPVerbs.GET,
                                GeneralInfo.IPAddress + "/itcpipv4.htm",
                                "",
                                UserName,
                                Password,
                                "Basic",
                                60000);

            // The same three checks, in the same order, as ReadGeneralInfo.
            if (string.IsNullOrEmpty(html))
            {
                WriteToLogFile("ReadTCPIPSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            else if (html.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings: " + html, "None");
                return "Error: " + html;
            }
            else if (html.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadTCPIPSettings - " + html, "None");
                return "Error: time out";
            }
            else
            {
                // Each value is taken from the "value\">" cell after its label, up to "</td>".
                string ipAddressSettingMethod = Tools.GetSubString(html, ">Acquiring the IP Address<", "value\">", "</td>");
                string usingAPIPA = Tools.GetSubString(html, "(APIPA)", "value\">", "</td>");
                string ipAddress = Tools.GetSubString(html, ">IP Address</td>", "value\">", "</td>");
                string subnetMask = Tools.GetSubString(html, ">Subnet Mask<", "value\">", "</td>");
                string gateway = Tools.GetSubString(html, ">Default Gateway<", "value\">", "</td>");
                string usingARPPing = Tools.GetSubString(html, "ARP + Ping<", "value\">", "</td>");

                // UsingAPIPA and UsingARPPing go in without quotes, and the Replace calls at the
                // end turn the page's "Enable" or "Disable" into JSON true or false, e.g.
                // "UsingAPIPA": true. The object is left open with a trailing ", " for the DNS
                // fields.
                var serialized = "{ \"WiredLan\": { " +
                "\"IPAddressSettingMethod\": \"" + ipAddressSettingMethod + "\", " +
                "\"UsingAPIPA\": " + usingAPIPA + ", " +
                "\"IPAddress\": \"" + ipAddress + "\", " +
                "\"SubnetMask\": \"" + subnetMask + "\", " +
                "\"DefaultGateway\": \"" + gateway + "\", " +
                "\"UsingARPPing\": " + usingARPPing + ", ";

                WriteToLogFile("Reading DNS settings from printer", "None");

                // The second page is requested only after the first passed every check.
                html = REST.SendToPrinter(
                            REST.HTTPVerbs.GET,
                            GeneralInfo.IPAddress + "/cdns.htm",
                            "",
                            UserName,
                            Password,
                            "Basic",
                            60000);

                // The DNS page gets the same three checks as the TCP/IP page.
                if (string.IsNullOrEmpty(html))
                {
                    WriteToLogFile("ReadDNSSettings: Response is null or empty", "None");
                    return "Error: no response.";
                }
                else if (html.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    WriteToLogFile("ReadDNSSettings: " + html, "None");
                    return "Error: " + html;
                }
                else if (html.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    WriteToLogFile("ReadDNSSettings - " + html, "None");
                    return "Error: time out";
                }
                else
                {
                    // The setting method is the text of the selected option after its label. The
                    // three server addresses are the value attributes of inputs named W_DS2 to
                    // W_DS4, the same names WriteDNSSettings sends.
                    string dnsServerSettingMethod = Tools.GetSubString4(html, ">Acquire DNS Server Address Automatically<", "<option SELECTED", ">", "</option>");
                    string dnsServerIPAddress1 = Tools.GetSubString4(html, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS2\"", "value=\"", "\"");
                    string dnsServerIPAddress2 = Tools.GetSubString4(html, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS3\"", "value=\"", "\"");
                    string dnsServerIPAddress3 = Tools.GetSubString4(html, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS4\"", "value=\"", "\"");
                    // Any selected text containing "Enable" becomes "Auto" and everything else
                    // becomes "Manual". "Manual" is the exact value WriteDNSSettings tests for, so
                    // read results can be written back.
                    if (dnsServerSettingMethod.Contains("Enable"))
                    {
                        dnsServerSettingMethod = "Auto";
                    }
                    else
                    {
                        dnsServerSettingMethod = "Manual";
                    }

                    // Ends both the inner WiredLan object and the outer object.
                    serialized = serialized +
                                "\"DNSServerSettingMethod\": \"" + dnsServerSettingMethod + "\", " +
                                "\"DNSServerIPAddress1\": \"" + dnsServerIPAddress1 + "\", " +
                                "\"DNSServerIPAddress2\": \"" + dnsServerIPAddress2 + "\", " +
                                "\"DNSServerIPAddress3\": \"" + dnsServerIPAddress3 + "\" } }";

                    // The replacement runs over the whole JSON text, not just the two boolean
                    // fields. "Disable" does not contain "Enable", so the order of the two calls
                    // does not matter.
                    serialized = serialized.Replace("Enable", "true");
                    serialized = serialized.Replace("Disable", "false");

                    return serialized;
                }
            }
        }
        /// <summary>
        /// Requests cwireless.htm, itcpipv4.htm and cdns.htm in that order and merges all three
        /// into one "WirelessLan" JSON object. The first failed check on any page ends the method
        /// with that error string.
        /// </summary>
        public override string ReadWirelessLanSettings()
        {
            Configuration config = Configuration.Instance;
            WriteToLogFile("Reading wireless general settings from printer", "None");
            string html = REST.SendToPrinter(
                                REST.HTTPVerbs.GET,
                                GeneralInfo.IPAddress + "/cwireless.htm",
                                "",
                                UserName,
                                Password,
                                "Basic",
                                60000);

            if (string.IsNullOrEmpty(html))
            {
                WriteToLogFile("ReadWirelessGeneralSettings: Response is null or empty", "None");
                return "Error: no response.";
            }
            else if (html.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                // Unlike the other readers, this logs a fixed message instead of the reply text;
                // the returned string still carries the reply.
                WriteToLogFile("ReadWirelessGeneralSettings: error in response", "None");
                return "Error: " + html;
            }
            else if (html.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                WriteToLogFile("ReadWirelessGeneralSettings - timed out", "None");
                return "Error: time out";
            }
            else
            {
                // Drop-down settings are read as the selected option text through GetSubString4,
                // and text fields as the value attribute through GetSubString.
                string networkMode = Tools.GetSubString4(html, ">Network Mode<", "<option SELECTED", ">", "</option>");
                string ssid = Tools.GetSubString(html, ">SSID<", "value=\"", "\"");
                string adhocChannel = Tools.GetSubString4(html, ">Channel<", "<option SELECTED", ">", "</option>");
                string communicationStandard = Tools.GetSubString4(html, ">Communication Standard<", "<option SELECTED", ">", "</option>");
                string authenticationMethod = Tools.GetSubString4(html, ">Authentication Algorithm<", "<option SELECTED", ">", "</option>");
                string encryptionMethod = Tools.GetSubString4(html, ">Encryption Type<", "<option SELECTED", ">", "</option>");
                string defaultWEPKey = Tools.GetSubString4(html, ">Default WEP Key<", "<option SELECTED", ">", "</option>");
                string WEPKey1 = Tools.GetSubString(html, ">WEP Key1<", "value=\"", "\"");
                string WEPKey2 = Tools.GetSubString(html, ">WEP Key2<", "value=\"", "\"");
                string WEPKey3 = Tools.GetSubString(html, ">WEP Key3<", "value=\"", "\"");
                string WEPKey4 = Tools.GetSubString(html, ">WEP Key4<", "value=\"", "\"");
                string presharedKey = Tools.GetSubString(html, ">WPA Pre-Shared Key<", "value=\"", "\"");
                string eapMethod = Tools.GetSubString4(html, ">EAP Type<", "<option SELECTED", ">", "</option>");
                string eapIdentity = Tools.GetSubString(html, ">User ID<", "value=\"", "\"");
                string peapPassword = Tools.GetSubString(html, ">Password<", "value=\"", "\"");
                string eapCaCert = Tools.GetSubString4(html, ">CA Certificate<", "<option SELECTED", ">", "</option>");
                string eapClCert = Tools.GetSubString4(html, ">Client Certificate<", "<option SELECTED", ">", "</option>");
                // The anonymous identity is scraped from a div, like the fields on the status
                // page.
                string eapAnonymousIdentity = Tools.GetSubString(html, "Anonymous Name", "white-space\">", "</div>");
                // Starts at 1, and the four checks have no else, so the last matching digit wins:
                // "Key 4" gives 4, text with both "1" and "3" gives 3, and text with no digit
                // gives 1.
                int intDefaultWEPKey = 1;
                if (defaultWEPKey.Contains("1"))
                {
                    intDefaultWEPKey = 1;
                }
                if (defaultWEPKey.Contains("2"))
                {
                    intDefaultWEPKey = 2;
                }
                if (defaultWEPKey.Contains("3"))
                {
                    intDefaultWEPKey = 3;
                }
                if (defaultWEPKey.Contains("4"))
                {
                    intDefaultWEPKey = 4;
                }

                // AdhocChannel and DefaultWEPKey go in without quotes as numbers, so the channel
                // text is inserted as scraped. The dongle versions come from GeneralInfo, not from
                // the page. The object stays open with a trailing comma for the TCP/IP fields.
                var serialized = "{ \"WirelessLan\": { " +
                "\"NetworkMode\": \"" + networkMode + "\", " +
                "\"SSID\": \"" + ssid + "\", " +
                "\"AdhocChannel\": " + adhocChannel + ", " +
                "\"CommunicationStandard\": \"" + communicationStandard + "\", " +
                "\"AuthenticationMethod\": \"" + authenticationMethod + "\", " +
                "\"EncryptionMethod\": \"" + encryptionMethod + "\", " +
                "\"DefaultWEPKey\": " + intDefaultWEPKey + ", " +
                "\"WEPKey1\": \"" + WEPKey1 + "\", " +
                "\"WEPKey2\": \"" + WEPKey2 + "\", " +
                "\"WEPKey3\": \"" + WEPKey3 + "\", " +
                "\"WEPKey4\": \"" + WEPKey4 + "\", " +
                "\"PresharedKey\": \"" + presharedKey + "\", " +
                "\"EapMethod\": \"" + eapMethod + "\", " +
                "\"EapIdentity\": \"" + eapIdentity + "\", " +
                "\"PeapPassword\": \"" + peapPassword + "\", " +
                "\"EapCaCert\": \"" + eapCaCert + "\", " +
                "\"EapClCert\": \"" + eapClCert + "\", " +
                "\"EapAnonymousIdentity\": \"" + eapAnonymousIdentity + "\", " +
                "\"DongleHardwareVersion\": \"" + GeneralInfo.WiFiDongleHardwareVersion + "\", " +
                "\"DongleSoftwareVersion\": \"" + GeneralInfo.WiFiDongleSoftwareVersion + "\"," +
                 " ";

                // The TCP/IP page is parsed exactly as in ReadWiredLanSettings.
                WriteToLogFile("Reading TCP/IP settings from printer", "None");
                html = REST.SendToPrinter(
                                    REST.HTTPVerbs.GET,
                                    GeneralInfo.IPAddress + "/itcpipv4.htm",
                                    "",
                                    UserName,
                                    Password,
                                    "Basic",
                                    60000);

                // The same three checks as for the wireless page.
                if (string.IsNullOrEmpty(html))
                {
                    WriteToLogFile("ReadTCPIPSettings: Response is null or empty", "None");
                    return "Error: no response.";
                }
                else if (html.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    WriteToLogFile("ReadTCPIPSettings: " + html, "None");
                    return "Error: " + html;
                }
                else if (html.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    WriteToLogFile("ReadTCPIPSettings - " + html, "None");
                    return "Error: time out";
                }
                else
                {
                    string ipAddressSettingMethod = Tools.GetSubString(html, ">Acquiring the IP Address<", "value\">", "</td>");
                    string usingAPIPA = Tools.GetSubString(html, "(APIPA)", "value\">", "</td>");
                    string ipAddress = Tools.GetSubString(html, ">IP Address</td>", "value\">", "</td>");
                    string subnetMask = Tools.GetSubString(html, ">Subnet Mask<", "value\">", "</td>");
                    string gateway = Tools.GetSubString(html, ">Default Gateway<", "value\">", "</td>");
                    string usingARPPing = Tools.GetSubString(html, "ARP + Ping<", "value\">", "</td>");

                    // The TCP/IP fields are added to the same WirelessLan object.
                    serialized = serialized +
                    "\"IPAddressSettingMethod\": \"" + ipAddressSettingMethod + "\", " +
                    "\"UsingAPIPA\": " + usingAPIPA + ", " +
                    "\"IPAddress\": \"" + ipAddress + "\", " +
                    "\"SubnetMask\": \"" + subnetMask + "\", " +
                    "\"DefaultGateway\": \"" + gateway + "\", " +
                    "\"UsingARPPing\": " + usingARPPing + ", ";

                    WriteToLogFile("Reading DNS settings from printer", "None");

                    // The DNS page is read third, only after the TCP/IP page passed its checks.
                    html = REST.SendToPrinter(
                                REST.HTTPVerbs.GET,
                                GeneralInfo.IPAddress + "/cdns.htm",
                                "",
                                UserName,
                                Password,
                                "Basic",
                                60000);

                    if (string.IsNullOrEmpty(html))
                    {
                        WriteToLogFile("ReadDNSSettings: Response is null or empty", "None");
                        return "Error: no response.";
                    }
                    else if (html.IndexOf("Error", StringComparison.CurrentCultureIgnoreCase) > -1)
                    {
                        WriteToLogFile("ReadDNSSettings: " + html, "None");
                        return "Error: " + html;
                    }
                    else if (html.IndexOf("timed out", StringComparison.CurrentCultureIgnoreCase) > -1)
                    {
                        WriteToLogFile("ReadDNSSettings - " + html, "None");
                        return "Error: time out";
                    }
                    else
                    {
                        // The same DNS scraping and Auto/Manual mapping as in
                        // ReadWiredLanSettings.
                        string dnsServerSettingMethod = Tools.GetSubString4(html, ">Acquire DNS Server Address Automatically<", "<option SELECTED", ">", "</option>");
                        string dnsServerIPAddress1 = Tools.GetSubString4(html, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS2\"", "value=\"", "\"");
                        string dnsServerIPAddress2 = Tools.GetSubString4(html, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS3\"", "value=\"", "\"");
                        string dnsServerIPAddress3 = Tools.GetSubString4(html, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS4\"", "value=\"", "\"");
                        if (dnsServerSettingMethod.Contains("Enable"))
                        {
                            dnsServerSettingMethod = "Auto";
                        }
                        else
                        {
                            dnsServerSettingMethod = "Manual";
                        }

                        // Closes the WirelessLan object and the outer object.
                        serialized = serialized +
                                    "\"DNSServerSettingMethod\": \"" + dnsServerSettingMethod + "\", " +
                                    "\"DNSServerIPAddress1\": \"" + dnsServerIPAddress1 + "\", " +
                                    "\"DNSServerIPAddress2\": \"" + dnsServerIPAddress2 + "\", " +
                                    "\"DNSServerIPAddress3\": \"" + dnsServerIPAddress3 + "\" } }";

                        // Turns the Enable/Disable texts from all three pages into JSON booleans.
                        serialized = serialized.Replace("Enable", "true");
                        serialized = serialized.Replace("Disable", "false");

                        return serialized;
                    }
                }
            }
        }
        /// <summary>
        /// Writes TCP/IP and then DNS settings. Both are always attempted, even if the first fails.
        /// ResetPrinter runs only when both returned 0.
        /// </summary>
        public override int WriteWiredLanSettingsToPrinter(
            string ipAddressSettingMethod,
            string usingAPIPA,
            string ipAddress,
            string subnetMask,
            string gateway,
            string usingARPPing,
            string dnsServerSettingMethod,
            string dnsServerIPAddress1,
            string dnsServerIPAddress2,
            string dnsServerIPAddress3)
        {
            // Uses the same request that WriteWirelessTCPIPSettings sends.
            int tcpipResult = WriteWiredTCPIPSettings(
                                    ipAddressSettingMethod,
                                    usingAPIPA,
                                    ipAddress,
                                    subnetMask,
                                    gateway,
                                    usingARPPing);
            int dnsResult = WriteDNSSettings(
                                    dnsServerSettingMethod,
                                    dnsServerIPAddress1,
                                    dnsServerIPAddress2,
                                    dnsServerIPAddress3);

            if (tcpipResult == 0 && dnsResult == 0)
            {
                // ResetPrinter's return code is not checked, so 0 is returned even if the reset
                // sequence failed.
                ResetPrinter();
                return 0;
            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// Builds the query string for tcp_setv4.cgi from the given values and reports 0 only for a
        /// reply containing "OK". WriteWirelessTCPIPSettings calls this unchanged.
        /// </summary>
        private int WriteWiredTCPIPSettings(
            string ipAddressSettingMethod,
            string usingAPIPA,
            string ipAddress,
            string subnetMask,
            string gateway,
            string usingARPPing)
        {
            string usingDHCP = "True";
            int retCode = -1;
            string postData = "";
            Configuration config = Configuration.Instance;
            WriteToLogFile("Writing wired TCP/IP settings to printer", "None");

            // The comparison is exact and case-sensitive: "Manual" gives W_IP8=1, while "manual",
            // "Auto" or an empty string give W_IP8=4.
            if (ipAddressSettingMethod == "Manual")
            {
                postData = "W_IP8=1";
            }
            else
            {
                postData = "W_IP8=4";
            }

            // Address, mask and gateway are sent in both modes, escaped by EncodeQueryValue.
            postData = postData + "&W_IP1=" + EncodeQueryValue(ipAddress);
            postData = postData + "&W_IP2=" + EncodeQueryValue(subnetMask);
            postData = postData + "&W_IP3=" + EncodeQueryValue(gateway);

            // Only text starting with a capital "T" counts as on: "True" gives W_IP10=1, while
            // "true" or "Enable" give 0.
            if (usingAPIPA.StartsWith("T"))
            {
                postData = postData + "&W_IP10=1";
            }
            else
            {
                postData = postData + "&W_IP10=0";
            }

            // The same capital-"T" test as for APIPA.
            if (usingARPPing.StartsWith("T"))
            {
                postData = postData + "&W_IP11=1";
            }
            else
            {
                postData = postData + "&W_IP11=0";
            }

            // The field name is already percent-encoded ("%7B" and "%7D" are braces), so it is
            // added directly rather than through EncodeQueryValue.
            postData = postData + "&%7BRP_IP12E2%7D=Enable";

            if (usingDHCP.StartsWith("T"))
            {
                postData = postData + "&W_PRIP1=1";
            }
            else
            {
                postData = postData + "&W_PRIP1=0";
            }

            // The settings are sent as query parameters of a GET request.
            string html = REST.SendToPrinter(
                                    REST.HTTPVerbs.GET,
                                    GeneralInfo.IPAddress + "/tcp_setv4.cgi?" + postData,
                                    "",
                                    UserName,
                                    Password,
                                    "Basic",
                                    60000);

            // "OK" means success. "Operation has failed" logs the detail from GetErrorMessage, and
            // any other reply is logged as text stripped of HTML. Both failure branches leave
            // retCode at -1.
            if (html.IndexOf("OK") > -1)     // the request was processed
            {
                WriteToLogFile("Writing wired TCP/IP settings succeeded.", "None");
                retCode = 0;
            }
            else if (html.IndexOf("Operation has failed") > -1)
            {
                WriteToLogFile("Error writing wired TCP/IP settings to the printer: " + GetErrorMessage(html), "None");
            }
            else
            {
                WriteToLogFile("Error writing wired TCP/IP settings to the printer: " + Tools.ExtractTextFromHTML(html), "None");
            }

            return retCode;
        }
        /// <summary>
        /// Sends the DNS server settings to dns_set.cgi. The host name, domain name and
        /// registration options are not parameters, so the current values are first read from
        /// cdns.htm and sent back unchanged.
        /// </summary>
        private int WriteDNSSettings(
            string dnsServerSettingMethod,
            string dnsServerIPAddress1,
            string dnsServerIPAddress2,
            string dnsServerIPAddress3)
        {
            int retCode = -1;
            string postData = "";

            //-------- DNS Server Settings ---------------------------------

            if (dnsServerSettingMethod == "Manual")
            {
                // Only Manual mode sends the three server addresses. Any other method, e.g.
                // "Auto", produces just "W_DS1=0".
                postData = "W_DS1=1";
                postData = postData + "&W_DS2=" + EncodeQueryValue(dnsServerIPAddress1);
                postData = postData + "&W_DS3=" + EncodeQueryValue(dnsServerIPAddress2);
                postData = postData + "&W_DS4=" + EncodeQueryValue(dnsServerIPAddress3);
            }
            else
            {
                postData = "W_DS1=0";
            }

            // Defaults used when cdns.htm returns nothing: automatic host name, PrinterID as host
            // name, empty domain and registration off.
            string hostNameAuto = "Enable";
            string hostname = GeneralInfo.PrinterID;
            string domainName = "";
            string registerNetworkInterface = "Disable";

            string html = REST.SendToPrinter(
                            REST.HTTPVerbs.GET,
                            GeneralInfo.IPAddress + "/cdns.htm",
                            "",
                            UserName,
                            Password,
                            "Basic",
                            60000);
            // A non-empty reply replaces all four defaults with values from the page. There is no
            // "Error" or "timed out" check here, unlike in the readers.
            if (!string.IsNullOrEmpty(html))
            {
                hostNameAuto = Tools.GetSubString4(html, ">Acquire Host Name and Domain Name Automatically<", "<option SELECTED", ">", "</option>");
                hostname = Tools.GetSubString4(html, ">Host Name<", "name=\"W_DS9\"", "value=\"", "\"");
                domainName = Tools.GetSubString4(html, ">Domain Name<", "name=\"W_DS10\"", "value=\"", "\"");
                registerNetworkInterface = Tools.GetSubString4(html, ">Register the Network Interface's Address to DNS Server<", "<option SELECTED", ">", "</option>");
            }
            // A selected option starting with "D", e.g. "Disable", means the host name is set by
            // hand, so the host and domain names are sent too. With the "Enable" default only
            // W_DS5=0 is added.
            if (hostNameAuto.StartsWith("D"))
            {
                postData = postData + "&W_DS5=1";
                postData = postData + "&W_DS9=" + EncodeQueryValue(hostname);
                postData = postData + "&W_DS10=" + EncodeQueryValue(domainName);
            }
            else
            {
                postData = postData + "&W_DS5=0";
            }

            // Starting with "D" sends 0 and anything else sends 1, so the "Disable" default gives
            // W_DS11=0.
            if (registerNetworkInterface.StartsWith("D"))
            {
                postData = postData + "&W_DS11=0";
            }
            else
            {
                postData = postData + "&W_DS11=1";
            }

            // postData always begins with the W_DS1 field, so no leading "&" follows the "?".
            html = REST.SendToPrinter(
                        REST.HTTPVerbs.GET,
                        GeneralInfo.IPAddress + "/dns_set.cgi?" + postData,
                        "",
                        UserName,
                        Password,
                        "Basic",
                        60000);

            // The same three-way result handling as WriteWiredTCPIPSettings.
            if (html.IndexOf("OK") > -1)     // the request was processed
            {
                WriteToLogFile("Writing DNS settings succeeded.", "None");
                retCode = 0;
            }
            else if (html.IndexOf("Operation has failed") > -1)
            {
                WriteToLogFile("Error writing DNS settings to the printer: " + GetErrorMessage(html), "None");
            }
            else
            {
                WriteToLogFile("Error writing DNS settings to the printer: " + Tools.ExtractTextFromHTML(html), "None");
            }
            return retCode;
        }
        /// <summary>
        /// Writes the general wireless settings, then TCP/IP, then DNS. All three are always
        /// attempted, and ResetPrinter runs only when each returned 0; its own result is ignored.
        /// </summary>
        public override int WriteWirelessLanSettingsToPrinter(
            string networkMode,
            string ssid,
            string adhocChannel,
            string communicationStandard,
            string authenticationMethod,
            string encryptionMethod,
            string defaultWEPKey,
            string wepKey1,
            string wepKey2,
            string wepKey3,
            string wepKey4,
            string presharedKey,
            string eapMethod,
            string eapIdentity,
            string peapPassword,
            string eapCaCert,
            string eapClCert,
            string eapAnonymousIdentity,
            string ipAddressSettingMethod,
            string usingAPIPA,
            string ipAddress,
            string subnetMask,
            string gateway,
            string usingARPPing,
            string dnsServerSettingMethod,
            string dnsServerIPAddress1,
            string dnsServerIPAddress2,
            string dnsServerIPAddress3)
        {
            // The general step comes first; a failure here does not stop the TCP/IP and DNS steps.
            int generalResult = WriteWirelessGeneralSettings(
                                    networkMode,
                                    ssid,
                                    adhocChannel,
                                    communicationStandard,
                                    authenticationMethod,
                                    encryptionMethod,
                                    defaultWEPKey,
                                    wepKey1,
                                    wepKey2,
                                    wepKey3,
                                    wepKey4,
                                    presharedKey,
                                    eapMethod,
                                    eapIdentity,
                                    peapPassword,
                                    eapCaCert,
                                    eapClCert,
                                    eapAnonymousIdentity);
            // Sends the same tcp_setv4.cgi request as the wired path.
            int tcpipResult = WriteWirelessTCPIPSettings(
                                    ipAddressSettingMethod,
                                    usingAPIPA,
                                    ipAddress,
                                    subnetMask,
                                    gateway,
                                    usingARPPing);
            // Uses the same DNS writer as the wired path, including its read-back of the current
            // host name settings.
            int dnsResult = WriteDNSSettings(
                                    dnsServerSettingMethod,
                                    dnsServerIPAddress1,
                                    dnsServerIPAddress2,
                                    dnsServerIPAddress3);
            if (generalResult == 0 && tcpipResult == 0 && dnsResult == 0)
            {
                ResetPrinter();
                return 0;
            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// Turns the given wireless settings into numeric form fields for wireless_set.cgi. Unknown
        /// strings fall back to fixed default codes instead of failing. It returns 0 only for a
        /// reply containing "OK" and none of the failure phrases.
        /// </summary>
        private int WriteWirelessGeneralSettings(
            string networkMode,
            string ssid,
            string adhocChannel,
            string communicationStandard,
            string authenticationMethod,
            string encryptionMethod,
            string defaultWEPKey,
            string wepKey1,
            string wepKey2,
            string wepKey3,
            string wepKey4,
            string presharedKey,
            string eapMethod,
            string eapIdentity,
            string peapPassword,
            string eapCaCert,
            string eapClCert,
            string eapAnonymousIdentity)
        {
            int retCode = -1;
            string postData = "";
            string html = "";

            //-------- General Settings ---------------------------------
            WriteToLogFile("Writing wireless general settings to printer", "None");

            // A pre-encoded field name with braces, like the one in WriteWiredTCPIPSettings.
            postData = "%7BR_WLH32%7D=2";

            // Exact, case-sensitive match. Each standard sets W_WL1 and W_WL30 to the same code,
            // and any unlisted text gets 6, the same as "Auto".
            switch (communicationStandard)
            {
                case "802.11b/g/n":
                    postData += "&W_WL1=1";
                    postData += "&W_WL30=1";
                    break;
                case "802.11b/g":
                    postData += "&W_WL1=2";
                    postData += "&W_WL30=2";
                    break;
                case "802.11???":
                    postData += "&W_WL1=3";
                    postData += "&W_WL30=3";
                    break;
                case "802.11a/n":
                    postData += "&W_WL1=4";
                    postData += "&W_WL30=4";
                    break;
                case "802.11a":
                    postData += "&W_WL1=5";
                    postData += "&W_WL30=5";
                    break;
                case "Auto":
                    postData += "&W_WL1=6";
                    postData += "&W_WL30=6";
                    break;
                default:
                    postData += "&W_WL1=6";
                    postData += "&W_WL30=6";
                    break;
            }

            // Any mode other than "Ad hoc" is sent as 1, the same as "Infrastructure".
            switch (networkMode)
            {
                case "Infrastructure":
                    postData += "&W_WL2=1";
                    break;
                case "Ad hoc":
                    postData += "&W_WL2=2";
                    break;
                default:
                    postData += "&W_WL2=1";
                    break;
            }

            postData = postData + "&W_WL21=" + EncodeQueryValue(ssid);
            postData = postData + "&%7BR_WLH2%7D=0";

            // The tests run top to bottom and the first match wins: "WPA2-PSK (AES)" contains
            // "PSK" and "AES" and gets W_WL4=5, while "WPA2-PSK (TKIP)" reaches the next test and
            // gets 8. Unmatched text is sent like "None". W_WL23 differs from 1 only for the two
            // WEP cases.
            if (encryptionMethod == "None")
            {
                postData += "&W_WL4=1";
                postData += "&W_WL23=1";
            }
            else if (encryptionMethod.Contains("WEP") && encryptionMethod.Contains("64"))
            {
                postData += "&W_WL4=2";
                postData += "&W_WL23=2";
            }
            else if (encryptionMethod.Contains("WEP") && encryptionMethod.Contains("128"))
            {
                postData += "&W_WL4=3";
                postData += "&W_WL23=3";
            }
            else if (encryptionMethod.Contains("PSK") && encryptionMethod.Contains("AES"))
            {
                postData += "&W_WL4=5";
                postData += "&W_WL23=1";
            }
            else if (encryptionMethod.Contains("WPA2") && encryptionMethod.Contains("PSK"))
            {
                postData += "&W_WL4=8";
                postData += "&W_WL23=1";
            }
            else if (encryptionMethod.Contains("Enterprise"))
            {
                postData += "&W_WL4=9";
                postData += "&W_WL23=1";
            }
            else
            {
                postData += "&W_WL4=1";
                postData += "&W_WL23=1";
            }

            // The pre-shared key is sent whatever encryption was chosen.
            postData = postData + "&W_WL5=" + EncodeQueryValue(presharedKey);

            // These are else-if tests, so the first digit found wins: "Key 2" gives 2. This
            // differs from the reader, where the last match wins. Text without a digit gives 1.
            if (defaultWEPKey.Contains("1"))
            {
                postData += "&W_WL6=1";
            }
            else if (defaultWEPKey.Contains("2"))
            {
                postData += "&W_WL6=2";
            }
            else if (defaultWEPKey.Contains("3"))
            {
                postData += "&W_WL6=3";
            }
            else if (defaultWEPKey.Contains("4"))
            {
                postData += "&W_WL6=4";
            }
            else
            {
                postData += "&W_WL6=1";
            }

            // All four WEP keys are sent every time, escaped.
            postData = postData + "&W_WL7=" + EncodeQueryValue(wepKey1);
            postData = postData + "&W_WL8=" + EncodeQueryValue(wepKey2);
            postData = postData + "&W_WL9=" + EncodeQueryValue(wepKey3);
            postData = postData + "&W_WL10=" + EncodeQueryValue(wepKey4);

            // Fixed values sent with every request, whatever the arguments.
            postData += "&W_WL24=2";
            postData += "&W_WL25=2";
            postData += "&W_WL26=2";
            postData += "&W_WL27=2";

            // Exact match, with "OpenSystem" written without a space; anything else is sent as 1.
            switch (authenticationMethod)
            {
                case "OpenSystem":
                    postData += "&W_WL11=1";
                    break;
                case "Shared Key":
                    postData += "&W_WL11=2";
                    break;
                case "Auto":
                    postData += "&W_WL11=3";
                    break;
                default:
                    postData += "&W_WL11=1";
                    break;
            }

            // Unlisted EAP types are sent as 1, the same code as "EAP-TLS".
            switch (eapMethod)
            {
                case "EAP-TLS":
                    postData += "&W_WL12=1";
                    break;
                case "PEAP-TLS":
                    postData += "&W_WL12=2";
                    break;
                case "PEAP/MSCHAPv2":
                    postData += "&W_WL12=3";
                    break;
                default:
                    postData += "&W_WL12=1";
                    break;
            }

            // An empty string gives 1. Otherwise the first of "1", "2", "3" found decides, shifted
            // up by one: "Certificate 2" gives W_WL13=3, and text with no such digit gives 1.
            if (eapClCert == "")
            {
                postData += "&W_WL13=1";
            }
            else if (eapClCert.Contains("1"))
            {
                postData += "&W_WL13=2";
            }
            else if (eapClCert.Contains("2"))
            {
                postData += "&W_WL13=3";
            }
            else if (eapClCert.Contains("3"))
            {
                postData += "&W_WL13=4";
            }
            else
            {
                postData += "&W_WL13=1";
            }

            postData = postData + "&W_WL14=" + EncodeQueryValue(eapIdentity);
            postData = postData + "&W_WL15=" + EncodeQueryValue(peapPassword);

            // W_WL20 is fixed and W_WL16 is always sent with an empty value.
            postData += "&W_WL20=0";
            postData += "&W_WL16=";

            // A digit n maps to code n+1, e.g. "CA 3" gives 4. The first test skips text
            // containing "10", so "CA 10" misses "2" through "9" and gets 11. "CA 12" contains "1"
            // but not "10", so it gets 2. Empty or digit-free text gives 1.
            if (eapCaCert == "")
            {
                postData += "&W_WL17=1";
            }
            else if (eapCaCert.Contains("1") && !eapCaCert.Contains("10"))
            {
                postData += "&W_WL17=2";
            }
            else if (eapCaCert.Contains("2"))
            {
                postData += "&W_WL17=3";
            }
            else if (eapCaCert.Contains("3"))
            {
                postData += "&W_WL17=4";
            }
            else if (eapCaCert.Contains("4"))
            {
                postData += "&W_WL17=5";
            }
            else if (eapCaCert.Contains("5"))
            {
                postData += "&W_WL17=6";
            }
            else if (eapCaCert.Contains("6"))
            {
                postData += "&W_WL17=7";
            }
            else if (eapCaCert.Contains("7"))
            {
                postData += "&W_WL17=8";
            }
            else if (eapCaCert.Contains("8"))
            {
                postData += "&W_WL17=9";
            }
            else if (eapCaCert.Contains("9"))
            {
                postData += "&W_WL17=10";
            }
            else if (eapCaCert.Contains("10"))
            {
                postData += "&W_WL17=11";
            }
            else
            {
                postData += "&W_WL17=1";
            }

            // The anonymous identity is escaped. The two fixed fields follow, and the query ends
            // with ";" right after the last value.
            postData = postData + "&W_WL18=" + EncodeQueryValue(eapAnonymousIdentity);
            postData += "&W_WL19=3";
            postData += "&W_WL29=0";
            postData += ";";

            // All wireless values, including keys and passwords, travel in the URL of this GET
            // request.
            html = REST.SendToPrinter(
                    REST.HTTPVerbs.GET,
                    GeneralInfo.IPAddress + "/wireless_set.cgi?" + postData,
                    "",
                    UserName,
                    Password,
                    "Basic",
                    60000);

            // The failure phrases are checked before "OK", so a reply containing both "OK" and
            // "failed" counts as a failure. All three tests are case-sensitive.
            if (html.IndexOf("failed") > -1)    // the request was processed but with a failure
            {
                WriteToLogFile("Error writing general wireless settings to the printer: " + GetErrorMessage(html), "None");
            }
            else if (html.IndexOf("try again") > -1)    // the request was processed but with a failure
            {
                WriteToLogFile("Error writing general wireless settings to the printer: " + GetErrorMessage(html), "None");
            }
            else if (html.IndexOf("OK") > -1)     // the request was processed
            {
                WriteToLogFile("Writing general wireless settings succeeded.", "None");
                retCode = 0;
            }
            else
            {
                WriteToLogFile("Error writing general wireless settings to the printer: " + Tools.ExtractTextFromHTML(html), "None");
            }
            return retCode;
        }
        /// <summary>
        /// The wireless interface uses the same tcp_setv4.cgi fields as the wired one, so the call
        /// is passed through unchanged.
        /// </summary>
        private int WriteWirelessTCPIPSettings(
                    string ipAddressSettingMethod,
                    string usingAPIPA,
                    string ipAddress,
                    string subnetMask,
                    string gateway,
                    string usingARPPing)
        {
            return WriteWiredTCPIPSettings(
                        ipAddressSettingMethod,
                        usingAPIPA,
                        ipAddress,
                        subnetMask,
                        gateway,
                        usingARPPing);
        }
        /// <summary>
        /// Null becomes an empty value instead of an exception, and Uri.EscapeDataString
        /// percent-encodes reserved characters, e.g. "my net" becomes "my%20net" and "a&amp;b=c"
        /// becomes "a%26b%3Dc". This keeps each value inside its own query field.
        /// </summary>
        private static string EncodeQueryValue(string value)
        {
            return value == null ? "" : Uri.EscapeDataString(value);
        }
    }
}
