/*
 * Drives one network printer model through its built-in web configuration pages and a raw command
 * connection. Reads fetch HTML pages with REST.SendToPrinter, cut values out with
 * Tools.Tools.GetSubString or GetSubString4, and assemble JSON text. Writes encode their settings
 * as query parameters on GET requests to CGI endpoints and judge success by searching the reply
 * for "OK" and failure phrases. GeneralInfo supplies the address and is filled in by
 * ReadGeneralInfo; UserName and Password are sent as Basic credentials on every request. Password
 * holds the stored password in AES-encrypted form, and successful password changes rewrite it and
 * set m_IsUpdated.
 */
using Mivolix;
using Mivolix.REST;
using Mivolix.Encryption;
using Tools = Mivolix.Tools;
using EscPos = Mivolix.EscPos;
using Mivolix.FirmwareUpdate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BriviBex
{
    /// <summary>
    /// Printer subclass whose overrides speak this model's web interface; most return 0 or -1, or
    /// an "Error..." string, rather than throwing.
    /// </summary>
    public sealed class PrinterT88VI_iHub : Printer
    {
        /// <summary>
        /// Passes everything to the Printer base constructor and keeps no state of its own.
        /// </summary>
        public PrinterT88VI_iHub( string ipAddress, string printerID, PrinterStatus status )
              : base( ipAddress, printerID, status )
        {
        }

        /// <summary>
        /// Returns 0 and re-encrypts the stored Password when the reply contains "OK"; otherwise
        /// logs the reply and returns -1, leaving Password unchanged.
        /// </summary>
        public override int WritePasswordToPrinter( string newPassword )
        {
            int rc = -1;
            string postData = "";
            string response = "";

            // The current password is decrypted from its stored form and sent as W_TN1, and the
            // new one is sent twice, as W_TN2 and W_TN3. Every value passes through QueryValue, so
            // characters such as & or = in a password cannot split the query.
            postData = "W_TN1=" + QueryValue( AESEncryption.Decrypt( Password, REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256 ) ) +
                       "&W_TN2=" + QueryValue( newPassword ) +
                       "&W_TN3=" + QueryValue( newPassword );

            // The password change goes out as a GET, so all three form values ride in the URL; the
            // request waits up to 60000 ms.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/change_pas.cgi?" + postData,
                                         "", UserName, Password, "Basic", 60000 );


            // IndexOf("OK") is a case-sensitive substring test, so "OK" anywhere in the reply
            // counts as success.
            if( response.IndexOf( "OK" ) > -1 )
            {
                WriteToLogFile( "Password change was successful.", "None" );
                // Encrypts with the same key, salt, hash name, iteration count, IV and key size as
                // the Decrypt call above; if the two drift apart, the next decrypt of Password
                // fails.
                Password = AESEncryption.Encrypt( newPassword, REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256 );
                // Marks this printer as changed so the stored record picks up the new encrypted
                // password.
                m_IsUpdated = true;
                rc = 0;
            }
            else
            {
                WriteToLogFile( "Error changing the password: " + response, "None" );
                rc = -1;
            }

            return rc;
        }

        /// <summary>
        /// Returns "Error" for unsupported types, otherwise whatever SendToPrinterBinary returns;
        /// Info1 carries the file type, Info2 the file name and Info3 a third form value.
        /// </summary>
        protected override string SendCertificateToPrinter( MivolixJSONUploadData uploadData )
        {
            string rc = "";

            // The printer only supports PFX and PKCS12 certificate types
            if( uploadData.Info1.ToLower() != "pfx" &&
                uploadData.Info1.ToLower() != "p12" )
            {
                // The check lowercases Info1 first, so "PFX" and "P12" pass as well.
                rc = "Error";
                WriteToLogFile( "Certificate type '" + uploadData.Info1 + "' not supported", "Error" );
            }
            else
            {
                WriteToLogFile( "Sending certificate to printer", "None" );

                // The certificate travels base64-encoded in the upload data and is decoded here
                // into the raw bytes placed in the form body.
                Byte[] byteData = Convert.FromBase64String( uploadData.Base64Data );

                // In the body every delimiter line is "--" followed by the boundary, so
                // boundaryLine is boundary with two more leading dashes; the bare boundary is what
                // goes to SendToPrinterBinary.
                string boundaryLine = "------WebKitFormBoundarya7PmyBwRrFzD1Vid";
                string boundary = "----WebKitFormBoundarya7PmyBwRrFzD1Vid";
                string header = "";
                string n = "\r\n";
                // First part: field W_CI1 with the value "1". Second part: the headers for file
                // field W_CI2, using Info2 as the file name, ending in a blank line so the raw
                // file bytes follow directly.
                header = boundaryLine + n;
                header = header + "Content-Disposition: form-data; name=\"W_CI1\"" + n + n;
                header = header + "1" + n;
                header = header + boundaryLine + n;
                header = header + "Content-Disposition: form-data; name=\"W_CI2\"; filename=\"" + uploadData.Info2 + "\"" + n;
                header = header + "Content-Type: application/x-pkcs12" + n + n;
                byte[] headerBytes = System.Text.Encoding.UTF8.GetBytes( header );

                // The footer begins with CRLF to end the file bytes, adds field W_CI3 holding
                // Info3, and closes the form with the boundary line plus a trailing "--".
                header = n + boundaryLine + n;
                header = header + "Content-Disposition: form-data; name=\"W_CI3\"" + n + n;
                header = header + uploadData.Info3 + n;
                header = header + boundaryLine + "--" + n;
                byte[] footerBytes = System.Text.Encoding.UTF8.GetBytes( header );

                // Body is header, certificate bytes and footer, back to back. With a 200-byte
                // header, 1500 certificate bytes and a 100-byte footer it is 1800 bytes, with the
                // certificate at offset 200 and the footer at 1700.
                byte[] body = new byte[headerBytes.Length + byteData.Length + footerBytes.Length];
                Array.Copy( headerBytes, 0, body, 0, headerBytes.Length );
                Array.Copy( byteData, 0, body, headerBytes.Length, byteData.Length );
                Array.Copy( footerBytes, 0, body, headerBytes.Length + byteData.Length, footerBytes.Length );

                // Posts the assembled multipart body to the certificate import endpoint with Basic
                // credentials and a 10000 ms timeout.
                rc = REST.SendToPrinterBinary( GeneralInfo.IPAddress + "/webconfig/cert_import.cgi", body, boundary, UserName, Password, "Basic", 10000 );

            }

            return rc;
        }


        /// <summary>
        /// Unconditionally enables firmware updates for this model.
        /// </summary>
        protected override bool CanDoFirmwareUpdate()
        {
            return true;
        }

        /*
        * This method checks if the given filename matches the expected request.
        */
        protected override bool IsFirmwareFileNameOk( string fileName )
        {
            // EndsWith with one string argument is case-sensitive, so "fw.rcx" passes but "fw.RCX"
            // is rejected.
            if( fileName.EndsWith( ".rcx" ) )
            {
                return true;
            }
            else
            {
                return false;
            }
        }



        /*
        * This method updates the firmware of a connected printer
        */
        protected override int UpdateFirmware( PICAgentFile file )
        {
            // Starts as -1, so every path that does not set 0 reports failure.
            int rc = -1;
         

            // Create FirmwareUpdateT88VI_iHub which does the actual firmware update for this printer
            FirmwareUpdateT88VI_iHub fwUpdater = new FirmwareUpdateT88VI_iHub( file.FileName, file.RCXFile, this );
            // IsDataValid is the only check that the update file fits this printer; when it fails,
            // nothing is printed and no update is attempted.
            if( fwUpdater.IsDataValid() )
            {
                // Always print warning that the printer has to reboot
                PrintStartFirmwareUpdateWarning();

                // Firmware update
                rc = fwUpdater.UpdateFirmware();
                // Waits a fixed 180000 ms (three minutes) after the update, whatever the result,
                // before printing the end or error notice.
                Thread.Sleep( 180000 );

                // Any nonzero result from the updater is reduced to -1 for the caller.
                if( rc == 0 )
                {
                    WriteToLogFile( "Firmware update completed successfully.", "None" );
                    PrintEndFirmwareUpdateWarning();
                    rc = 0;
                }
                else
                {
                    WriteToLogFile( "Firmware update not successful!", "None" );
                    PrintFirmwareUpdateError();
                    rc = -1;
                }
            }
            else
            {
                WriteToLogFile( "Firmware update not successful! Firmware update file is not for this printer type.", "None" );
                rc = -1;
            }



            // Cleanup runs on both the valid and invalid branches, so the updater is always
            // released before returning.
            WriteToLogFile( "Cleaning up FirmwareUpdateT88VI_iHub object", "None" );
            fwUpdater.CleanUp();
            fwUpdater = null;
            GC.Collect();



            return rc;
        }

        /// <summary>
        /// Opens a raw connection to the printer's IP address, sends two fixed command sequences
        /// 100 ms apart and closes it; returns 0 on success and -1 if any step throws.
        /// </summary>
        public override int ResetPrinter()
        {
            int rc = -1;

            try
            {
                EscPos.EscPos printer = new EscPos.EscPos( GeneralInfo.IPAddress );
                printer.openPrinter();

                // The first sequence is eight bytes, and its fourth and fifth bytes (0x03, 0x00)
                // match the three bytes that follow them.
                Byte[] enterCommand = new Byte[8] { 0x1D, 0x28, 0x45, 0x03, 0x00, 0x01, 0x49, 0x4E };
                printer.sendData( enterCommand );
                // Pauses 100 ms between the two sequences so they reach the printer as separate
                // commands.
                Thread.Sleep( 100 );

                // The second sequence is nine bytes; its length bytes (0x04, 0x00) match the four
                // bytes that follow.
                Byte[] exitCommand = new Byte[9] { 0x1D, 0x28, 0x45, 0x04, 0x00, 0x02, 0x4F, 0x55, 0x54 };
                printer.sendData( exitCommand );

                printer.closePrinter();

                rc = 0;
            }
            catch
            {
                // Every exception is caught and becomes -1, so callers such as the LAN write
                // methods never see the cause.
                rc = -1;
            }


            return rc;
        }


        /// <summary>
        /// Returns 0 when a reset is already under way and 0 again after the reset request, even if
        /// the request itself failed; m_PrinterIsResetting marks the run in progress.
        /// </summary>
        public override int FactoryResetPrinter()
        {
            int rc = -1;

            if( m_PrinterIsResetting )
            {
                WriteToLogFile( "Factory-reset is already running. Ignoring this one.", "None" );
                return 0;
            }


            // Set before the first request and cleared after the last, so a second call while this
            // one runs returns at once.
            m_PrinterIsResetting = true;


            // unfortunately, the factory_reset does not work when we are logged in
            // so we first have to set the password back to "mivolix", then do a factory-reset
            if( WritePasswordToPrinter( "mivolix" ) == 0 )
            {
                // Runs only if the password change succeeded. It stores the literal password in
                // encrypted form and writes the printer record through Database.Instance, so the
                // database matches the printer before the reset.
                Password = AESEncryption.Encrypt( "mivolix", REST.PasswordKey, "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256 );
                Database.Instance.UpdatePrinter( this );
            }

            // The reset request goes out whether or not the password change worked, and its reply
            // is not examined.
            REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/factory_reset.cgi",
                                         "", UserName, Password, "Basic", 60000 );


            WriteToLogFile( "Factory-reset done.", "None" );
            rc = 0;

            m_PrinterIsResetting = false;

            return rc;
        }

        /// <summary>
        /// Returns a JSON object under "General" built from the status page and GeneralInfo, or an
        /// "Error..." string; it also writes the parsed values back into GeneralInfo.
        /// </summary>
        public override string ReadGeneralInfo()
        {
            string response = "";
            WriteToLogFile( "Reading general info from printer", "None" );

            // The status page is fetched with a 60000 ms timeout.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/istatus.htm", "", UserName, Password, "Basic", 60000 );

            // The three checks run in order: empty reply, then "Error" anywhere in any case, then
            // "timed out". A timeout message that also contains "Error" therefore comes back in
            // the "Error: " + reply form.
            if( string.IsNullOrEmpty( response ) )
            {
                WriteToLogFile( "ReadGeneralInfo: Response is null or empty", "None" );
                return "Error: no response.";
            }

            if( response.IndexOf( "Error", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadGeneralInfo: " + response, "None" );
                return "Error: " + response;
            }

            if( response.IndexOf( "timed out", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadGeneralInfo - " + response, "None" );
                return "Error: time out";
            }


            // An empty FriendlyName falls back to PrinterID, so the returned JSON always has a
            // name when PrinterID is set.
            if( GeneralInfo.FriendlyName == "" )
            {
                GeneralInfo.FriendlyName = GeneralInfo.PrinterID;
            }
            // GetSerialNumber's result replaces the stored serial only when non-empty, so an
            // earlier value survives a failed read.
            string serialNumber = GetSerialNumber();
            if( serialNumber != "" )
            {
                GeneralInfo.SerialNumber = serialNumber;
            }
            // Each value is cut from the status page by passing the label text and the markup
            // around the value; the wireless MAC and Bluetooth fields are fixed to "n/a", and the
            // connection is always reported as "Wired".
            GeneralInfo.MACAddressWired = Tools.Tools.GetSubString( response, "MAC Address", "white-space\">", "</div>" );
            GeneralInfo.MACAddressWireless = "n/a";
            GeneralInfo.BluetoothAddress = "n/a";
            // The firmware version comes from GetPackageVersion, not from this page.
            GeneralInfo.FirmwareVersion = GetPackageVersion();
            GeneralInfo.LocationName = Tools.Tools.GetSubString( response, "Location", "white-space\">", "</div>" );
            GeneralInfo.AdministratorName = Tools.Tools.GetSubString( response, "Administrator Name", "white-space\">", "</div>" );
            GeneralInfo.ActiveConnection = "Wired";

            // Only FriendlyName, LocationName and AdministratorName pass through
            // JsonConvert.ToString, which adds the quotes and escapes the text; that is why those
            // three have no literal quotes around them. The other values go in as they stand
            // between literal quotes.
            return "{ \"General\": " +
                   "{ \"FriendlyName\": " + JsonConvert.ToString( GeneralInfo.FriendlyName ) + ", " +
                   "\"PrinterModel\": \"" + GeneralInfo.PrinterModel + "\", " +
                   "\"UIBModel\": \"" + GeneralInfo.UIBModel + "\", " +
                   "\"SerialNumber\": \"" + GeneralInfo.SerialNumber + "\", " +
                   "\"FirmwareVersion\": \"" + GeneralInfo.FirmwareVersion + "\", " +
                   "\"MACAddressWired\": \"" + GeneralInfo.MACAddressWired + "\", " +
                   "\"MACAddressWireless\": \"" + GeneralInfo.MACAddressWireless + "\", " +
                   "\"BluetoothAddress\": \"" + GeneralInfo.BluetoothAddress + "\", " +
                   "\"LocationName\": " + JsonConvert.ToString( GeneralInfo.LocationName ) + ", " +
                   "\"AdministratorName\": " + JsonConvert.ToString( GeneralInfo.AdministratorName ) + ", " +
                   "\"ActiveConnection\": \"" + GeneralInfo.ActiveConnection + "\" } }";
        }

        /// <summary>
        /// Reads two pages in a fixed order, TCP/IP then DNS, and returns one JSON object under
        /// "WiredLan". A failure on either page returns its "Error..." string and drops any part
        /// already built.
        /// </summary>
        public override string ReadWiredLanSettings()
        {
            string response = "";
            WriteToLogFile( "Reading TCP/IP settings from printer", "None" );

            string json = "";

            // The same three reply checks as in ReadGeneralInfo, in the same order, guard each
            // page read in this class except the certificate list.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/itcpipv4.htm", "", UserName, Password, "Basic", 60000 );

            if( string.IsNullOrEmpty( response ) )
            {
                WriteToLogFile( "ReadTCPIPSettings: Response is null or empty", "None" );
                return "Error: no response.";
            }

            if( response.IndexOf( "Error", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadTCPIPSettings: " + response, "None" );
                return "Error: " + response;
            }

            if( response.IndexOf( "timed out", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadTCPIPSettings - " + response, "None" );
                return "Error: time out";
            }



            // get the IP Address Setting Method
            string ipAddressSettingMethod = Tools.Tools.GetSubString( response, ">Acquiring the IP Address<", "value\">", "</td>" );
            // APIPA and ARP+Ping come back as words such as "Enable" and are placed in the JSON
            // without quotes; the replacements at the end turn them into true or false.
            string usingAPIPA = Tools.Tools.GetSubString( response, "(APIPA)", "value\">", "</td>" );
            string ipAddress = Tools.Tools.GetSubString( response, ">IP Address</td>", "value\">", "</td>" );
            string subnetMask = Tools.Tools.GetSubString( response, ">Subnet Mask<", "value\">", "</td>" );
            string defaultGateway = Tools.Tools.GetSubString( response, ">Default Gateway<", "value\">", "</td>" );
            string usingARPPing = Tools.Tools.GetSubString( response, "ARP + Ping<", "value\">", "</td>" );

            // This fragment ends with ", " and leaves the object open, so the DNS values appended
            // below continue the same "WiredLan" object.
            json = "{ \"WiredLan\": { " +
                   "\"IPAddressSettingMethod\": \"" + ipAddressSettingMethod + "\", " +
                   "\"UsingAPIPA\": " + usingAPIPA + ", " +
                   "\"IPAddress\": \"" + ipAddress + "\", " +
                   "\"SubnetMask\": \"" + subnetMask + "\", " +
                   "\"DefaultGateway\": \"" + defaultGateway + "\", " +
                   "\"UsingARPPing\": " + usingARPPing + ", ";



            // everything good, so let's continue with DNS settings
            WriteToLogFile( "Reading DNS settings from printer", "None" );
            // Only the DNS page is fetched here; the host-name settings on it are not part of the
            // returned JSON.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/cdns.htm", "", UserName, Password, "Basic", 60000 );

            if( string.IsNullOrEmpty( response ) )
            {
                WriteToLogFile( "ReadDNSSettings: Response is null or empty", "None" );
                return "Error: no response.";
            }

            if( response.IndexOf( "Error", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadDNSSettings: " + response, "None" );
                return "Error: " + response;
            }

            if( response.IndexOf( "timed out", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadDNSSettings - " + response, "None" );
                return "Error: time out";
            }


            // get the DNS Server Setting Method
            string dnsServerSettingMethod = Tools.Tools.GetSubString4( response, ">Acquire DNS Server Address Automatically<", "<option SELECTED",  ">", "</option>" );
            // GetSubString4 takes one more marker than GetSubString: the section label, then the
            // input name W_DS2, W_DS3 or W_DS4, then the value delimiters, so each address comes
            // from its own input field.
            string dnsServerIPAddress1 = Tools.Tools.GetSubString4( response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS2\"", "value=\"", "\"" );
            string dnsServerIPAddress2 = Tools.Tools.GetSubString4( response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS3\"", "value=\"", "\"" );
            string dnsServerIPAddress3 = Tools.Tools.GetSubString4( response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS4\"", "value=\"", "\"" );

            // Contains is case-sensitive. A selected option reading "Enable" yields "Auto";
            // "Disable" does not contain "Enable" and yields "Manual", as does an empty result.
            if( dnsServerSettingMethod.Contains( "Enable" ) )
            {
                dnsServerSettingMethod = "Auto";
            }
            else
            {
                dnsServerSettingMethod = "Manual";
            }

            // Closes both the inner and the outer object; the DNS addresses are quoted strings, so
            // the Enable/Disable replacement below leaves them alone.
            json = json + "\"DNSServerSettingMethod\": \"" + dnsServerSettingMethod + "\", " +
                          "\"DNSServerIPAddress1\": \"" + dnsServerIPAddress1 + "\", " +
                          "\"DNSServerIPAddress2\": \"" + dnsServerIPAddress2 + "\", " +
                          "\"DNSServerIPAddress3\": \"" + dnsServerIPAddress3 + "\" } }";

            // This replacement takes only unquoted values, the flag fields. It turns the unquoted
            // Enable/Disable values of UsingAPIPA and UsingARPPing into JSON true/false. Before it
            // runs, those two values are bare words, so the JSON is not valid.
            json = json.Replace( ": Enable,", ": true," );
            json = json.Replace( ": Disable,", ": false," );
            return json;
        }

        /// <summary>
        /// Reads three pages in order, wireless, TCP/IP and DNS, into one "WirelessLan" object. The
        /// TCP/IP and DNS parts repeat ReadWiredLanSettings, and any failed page returns its error
        /// string and drops the partial JSON.
        /// </summary>
        public override string ReadWirelessLanSettings()
        {
            string response = "";
            WriteToLogFile( "Reading wireless general settings from printer", "None" );

            string json = "";

            // The wireless settings page is fetched first with a 60000 ms timeout.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/cwireless.htm", "", UserName, Password, "Basic", 60000 );

            if( string.IsNullOrEmpty( response ) )
            {
                WriteToLogFile( "ReadWirelessGeneralSettings: Response is null or empty", "None" );
                return "Error: no response.";
            }

            if( response.IndexOf( "Error", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadWirelessGeneralSettings: " + response, "None" );
                return "Error: " + response;
            }

            if( response.IndexOf( "timed out", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadWirelessGeneralSettings - " + response, "None" );
                return "Error: time out";
            }


            // get the wireless settings
            string networkMode = Tools.Tools.GetSubString4( response, ">Network Mode<", "<option SELECTED", ">", "</option>" );
            // Drop-down values come from GetSubString4 using the "<option SELECTED" marker, so
            // they hold the visible text of the chosen option; text inputs such as SSID, the WEP
            // keys and the pre-shared key come from their value attributes.
            string ssid = Tools.Tools.GetSubString( response, ">SSID<", "value=\"", "\"" );
            string adhocChannel = Tools.Tools.GetSubString4( response, ">Channel<", "<option SELECTED", ">", "</option>" );
            string communicationStandard = Tools.Tools.GetSubString4( response, ">Communication Standard<", "<option SELECTED", ">", "</option>" );
            string authenticationMethod = Tools.Tools.GetSubString4( response, ">Authentication Algorithm<", "<option SELECTED", ">", "</option>" );
            string encryptionMethod = Tools.Tools.GetSubString4( response, ">Encryption Type<", "<option SELECTED", ">", "</option>" );
            string defaultWEPKey = Tools.Tools.GetSubString4( response, ">Default WEP Key<", "<option SELECTED", ">", "</option>" );
            string wepKey1 = Tools.Tools.GetSubString( response, ">WEP Key1<", "value=\"", "\"" );
            string wepKey2 = Tools.Tools.GetSubString( response, ">WEP Key2<", "value=\"", "\"" );
            string wepKey3 = Tools.Tools.GetSubString( response, ">WEP Key3<", "value=\"", "\"" );
            string wepKey4 = Tools.Tools.GetSubString( response, ">WEP Key4<", "value=\"", "\"" );
            string presharedKey = Tools.Tools.GetSubString( response, ">WPA Pre-Shared Key<", "value=\"", "\"" );
            string eapMethod = Tools.Tools.GetSubString4( response, ">EAP Type<", "<option SELECTED", ">", "</option>" );
            string eapIdentity = Tools.Tools.GetSubString( response, ">User ID<", "value=\"", "\"" );
            string peapPassword = Tools.Tools.GetSubString( response, ">Password<", "value=\"", "\"" );
            string eapCaCert = Tools.Tools.GetSubString4( response, ">CA Certificate<", "<option SELECTED", ">", "</option>" );
            string eapClCert = Tools.Tools.GetSubString4( response, ">Client Certificate<", "<option SELECTED", ">", "</option>" );
            string eapAnonymousIdentity = Tools.Tools.GetSubString( response, "Anonymous Name", "white-space\">", "</div>" );
            // These are separate ifs, not an else chain, so the last digit found wins: "Key 4"
            // gives 4, text holding both "1" and "3" gives 3, and no digit leaves the default of
            // 1.
            int defaultWepKeyInt = 1;
            if( defaultWEPKey.Contains( "1" ) )
            {
                defaultWepKeyInt = 1;
            }
            if( defaultWEPKey.Contains( "2" ) )
            {
                defaultWepKeyInt = 2;
            }
            if( defaultWEPKey.Contains( "3" ) )
            {
                defaultWepKeyInt = 3;
            }
            if( defaultWEPKey.Contains( "4" ) )
            {
                defaultWepKeyInt = 4;
            }

            // AdhocChannel and DefaultWEPKey are written unquoted as numbers. The dongle versions
            // come from GeneralInfo rather than from the page, and the fragment ends with ", " so
            // the TCP/IP fields continue the same object.
            json = "{ \"WirelessLan\": { " +
                   "\"NetworkMode\": \"" + networkMode + "\", " +
                   "\"SSID\": \"" + ssid + "\", " +
                   "\"AdhocChannel\": " + adhocChannel + ", " +
                   "\"CommunicationStandard\": \"" + communicationStandard + "\", " +
                   "\"AuthenticationMethod\": \"" + authenticationMethod + "\", " +
                   "\"EncryptionMethod\": \"" + encryptionMethod + "\", " +
                   "\"DefaultWEPKey\": " + defaultWepKeyInt + ", " +
                   "\"WEPKey1\": \"" + wepKey1 + "\", " +
                   "\"WEPKey2\": \"" + wepKey2 + "\", " +
                   "\"WEPKey3\": \"" + wepKey3 + "\", " +
                   "\"WEPKey4\": \"" + wepKey4 + "\", " +
                   "\"PresharedKey\": \"" + presharedKey + "\", " +
                   "\"EapMethod\": \"" + eapMethod + "\", " +
                   "\"EapIdentity\": \"" + eapIdentity + "\", " +
                   "\"PeapPassword\": \"" + peapPassword + "\", " +
                   "\"EapCaCert\": \"" + eapCaCert + "\", " +
                   "\"EapClCert\": \"" + eapClCert + "\", " +
                   "\"EapAnonymousIdentity\": \"" + eapAnonymousIdentity + "\", " +
                   "\"DongleHardwareVersion\": \"" + GeneralInfo.WiFiDongleHardwareVersion + "\", " +
                   "\"DongleSoftwareVersion\": \"" + GeneralInfo.WiFiDongleSoftwareVersion + "\", ";




            // get the TCP/IP settings
            WriteToLogFile( "Reading TCP/IP settings from printer", "None" );

            // The TCP/IP page is fetched again for the wireless report, since this method does not
            // share results with ReadWiredLanSettings.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/itcpipv4.htm", "", UserName, Password, "Basic", 60000 );

            if( string.IsNullOrEmpty( response ) )
            {
                WriteToLogFile( "ReadTCPIPSettings: Response is null or empty", "None" );
                return "Error: no response.";
            }

            if( response.IndexOf( "Error", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadTCPIPSettings: " + response, "None" );
                return "Error: " + response;
            }

            if( response.IndexOf( "timed out", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadTCPIPSettings - " + response, "None" );
                return "Error: time out";
            }



            // get the IP Address Setting Method
            string ipAddressSettingMethod = Tools.Tools.GetSubString( response, ">Acquiring the IP Address<", "value\">", "</td>" );
            string usingAPIPA = Tools.Tools.GetSubString( response, "(APIPA)", "value\">", "</td>" );
            string ipAddress = Tools.Tools.GetSubString( response, ">IP Address</td>", "value\">", "</td>" );
            string subnetMask = Tools.Tools.GetSubString( response, ">Subnet Mask<", "value\">", "</td>" );
            string defaultGateway = Tools.Tools.GetSubString( response, ">Default Gateway<", "value\">", "</td>" );
            string usingARPPing = Tools.Tools.GetSubString( response, "ARP + Ping<", "value\">", "</td>" );


            // Appends the same six TCP/IP fields as the wired read, with APIPA and ARP+Ping again
            // left unquoted until the final replacement.
            json = json + "\"IPAddressSettingMethod\": \"" + ipAddressSettingMethod + "\", " +
                          "\"UsingAPIPA\": " + usingAPIPA + ", " +
                          "\"IPAddress\": \"" + ipAddress + "\", " +
                          "\"SubnetMask\": \"" + subnetMask + "\", " +
                          "\"DefaultGateway\": \"" + defaultGateway + "\", " +
                          "\"UsingARPPing\": " + usingARPPing + ", ";



            // everything good, so let's continue with DNS settings
            WriteToLogFile( "Reading DNS settings from printer", "None" );

            // DNS is fetched last; after this check fails, nothing of the wireless or TCP/IP
            // values is returned.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/cdns.htm", "", UserName, Password, "Basic", 60000 );

            if( string.IsNullOrEmpty( response ) )
            {
                WriteToLogFile( "ReadDNSSettings: Response is null or empty", "None" );
                return "Error: no response.";
            }

            if( response.IndexOf( "Error", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadDNSSettings: " + response, "None" );
                return "Error: " + response;
            }

            if( response.IndexOf( "timed out", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadDNSSettings - " + response, "None" );
                return "Error: time out";
            }

            // get the DNS Server Setting Method
            string dnsServerSettingMethod = Tools.Tools.GetSubString4( response, ">Acquire DNS Server Address Automatically<", "<option SELECTED", ">", "</option>" );
            string dnsServerIPAddress1 = Tools.Tools.GetSubString4( response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS2\"", "value=\"", "\"" );
            string dnsServerIPAddress2 = Tools.Tools.GetSubString4( response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS3\"", "value=\"", "\"" );
            string dnsServerIPAddress3 = Tools.Tools.GetSubString4( response, ">DNS Server Addresses (Order of Use)<", "name=\"W_DS4\"", "value=\"", "\"" );

            // The same "Enable" to "Auto", otherwise "Manual", mapping as the wired read.
            if( dnsServerSettingMethod.Contains( "Enable" ) )
            {
                dnsServerSettingMethod = "Auto";
            }
            else
            {
                dnsServerSettingMethod = "Manual";
            }


            // This final append closes both objects; the JSON is well-formed only once the
            // Enable/Disable replacements below have run.
            json = json + "\"DNSServerSettingMethod\": \"" + dnsServerSettingMethod + "\", " +
                          "\"DNSServerIPAddress1\": \"" + dnsServerIPAddress1 + "\", " +
                          "\"DNSServerIPAddress2\": \"" + dnsServerIPAddress2 + "\", " +
                          "\"DNSServerIPAddress3\": \"" + dnsServerIPAddress3 + "\" } }";

            // Same unquoted Enable/Disable to true/false conversion as in the wired read. It is
            // needed for the unquoted APIPA and ARP+Ping values, and leaves the SSID and keys alone.
            json = json.Replace( ": Enable,", ": true," );
            json = json.Replace( ": Disable,", ": false," );
            return json;
        }

        /// <summary>
        /// Builds a compact JSON object holding up to three client certificate slots and up to ten
        /// CA certificate slots, parsed from script arrays in the certificate detail page.
        /// </summary>
        public override string ReadCertificateList()
        {
            // The configuration is read only for API_VERSION, used in ExtendedModelID.
            Configuration conf = Configuration.Instance;
            string response = "";
            WriteToLogFile( "Reading certificate list from printer", "None" );

            // The certificate detail page is fetched with a 60000 ms timeout.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/CcertList_detail.htm", "", UserName, Password, "Basic", 60000 );

            if( string.IsNullOrEmpty( response ) )
            {
                WriteToLogFile( "ReadCertificateList: Response is null or empty", "None" );
                return "Error: no response.";
            }

            if( response.IndexOf( "timed out", StringComparison.CurrentCultureIgnoreCase ) > -1 )
            {
                WriteToLogFile( "ReadCertificateList - " + response, "None" );
                return "Error: time out";
            }

            // Unlike the other reads, success here requires the reply to start with "Response
            // Status: OK" (case-insensitive); any other start is returned as an error.
            if( response.StartsWith( "Response Status: OK", StringComparison.CurrentCultureIgnoreCase )==false )
            {
                WriteToLogFile( "ReadCertificateList: " + response, "None" );
                return "Error: " + response;
            }


            // Slots whose status is "No Certificate" are never added, so both lists may be shorter
            // than the slot counts or empty.
            List<MivolixJSONPICSCertificateInfo> clientCertList = new List<MivolixJSONPICSCertificateInfo>();
            List<MivolixJSONPICSCertificateInfo> caCertList = new List<MivolixJSONPICSCertificateInfo>();

            // Client slots are read from the script that follows the "tbrSet2()" marker, as
            // entries ra[0] to ra[2].
            for( int i=0; i<3; i++ )
            {
                // Each slot is the argument list of an "ra[i] = new Array(...);" statement, cut
                // out as plain text.
                string certInfo = Tools.Tools.GetSubString( response, "tbrSet2()", "ra[" + i + "] = new Array(", ");" );
                // Quotes, spaces and entities are stripped before splitting. Removing spaces also
                // changes values such as "CN=My Cert" into "CN=MyCert".
                certInfo = certInfo.Replace( "\"", "" );
                certInfo = certInfo.Replace( " ", "" );
                // "&amp;nbsp;" must be removed before "&amp;"; in the other order, "&amp;nbsp;"
                // would leave a stray "nbsp;" behind.
                certInfo = certInfo.Replace( "&amp;nbsp;", "" );
                certInfo = certInfo.Replace( "&amp;", "" );
                certInfo = certInfo.Replace( "&nbsp;", "" );
                // Splitting on commas means a field that itself contains a comma shifts every
                // later field by one.
                string[] fields = certInfo.Split( ',' );

                MivolixJSONPICSCertificateInfo cert = new MivolixJSONPICSCertificateInfo();
                cert.Index = i + 1;
                // Code "0" means Unused, "1" Used and "2" No Certificate; any other code leaves
                // Status unset, but the slot is still added below.
                switch( fields[0] )
                {
                    case "0": cert.Status = "Unused"; break;
                    case "1": cert.Status = "Used"; break;
                    case "2": cert.Status = "No Certificate"; break;
                }

                // Client layout: 0 status, 1 subject, 2 issuer, 4 serial, 5 signature algorithm, 6
                // and 7 validity dates, 8 public key info, 10 fingerprint; fields 3 and 9 are not
                // used. Index is i + 1, so slots are numbered from 1.
                if( fields[0] != "2" )
                {
                    cert.Subject = fields[1];
                    cert.Issuer = fields[2];
                    cert.SerialNumber = fields[4];
                    cert.SignatureAlgorithm = fields[5];
                    cert.ValidFrom = fields[6];
                    cert.ValidTo = fields[7];
                    cert.SubjectPublicKeyInfo = fields[8];
                    cert.FingerPrint = fields[10];
                    clientCertList.Add( cert );
                }
            }

            // CA slots come after the "tbrSet3()" marker as ra[0] to ra[9] and are cleaned exactly
            // like the client slots.
            for( int i = 0; i < 10; i++ )
            {
                string certInfo = Tools.Tools.GetSubString( response, "tbrSet3()", "ra[" + i + "] = new Array(", ");" );
                certInfo = certInfo.Replace("\"", "");
                certInfo = certInfo.Replace(" ", "");
                certInfo = certInfo.Replace("&amp;nbsp;", "");
                certInfo = certInfo.Replace("&amp;", "");
                certInfo = certInfo.Replace("&nbsp;", "");
                string[] fields = certInfo.Split( ',' );

                MivolixJSONPICSCertificateInfo cert = new MivolixJSONPICSCertificateInfo();
                cert.Index = i + 1;
                switch( fields[0] )
                {
                    case "0": cert.Status = "Unused"; break;
                    case "1": cert.Status = "Used"; break;
                    case "2": cert.Status = "No Certificate"; break;
                }
                // CA entries carry an extra type code in field 1: "0" root, "1" middle, "2" empty
                // text.
                switch( fields[1] )
                {
                    case "0": cert.Type = "root"; break;
                    case "1": cert.Type = "middle"; break;
                    case "2": cert.Type = ""; break;
                }

                if( fields[0] != "2" )
                {
                    // Because of the type field, every CA field sits one place later than in the
                    // client layout: subject at 2 through fingerprint at 11, with 4 and 10 not
                    // used.
                    cert.Subject = fields[2];
                    cert.Issuer = fields[3];
                    cert.SerialNumber = fields[5];
                    cert.SignatureAlgorithm = fields[6];
                    cert.ValidFrom = fields[7];
                    cert.ValidTo = fields[8];
                    cert.SubjectPublicKeyInfo = fields[9];
                    cert.FingerPrint = fields[11];
                    caCertList.Add( cert );
                }
            }

            JArray clientCert, caCert;

            // Both lists are sorted by Index; they were filled in slot order, so the order stays
            // 1, 2, 3 with empty slots left out.
            clientCert = new JArray(
                                        from cl in clientCertList
                                        orderby(cl.Index)
                                        select new JObject(
                                            new JProperty("Index", cl.Index),
                                            new JProperty("Status", cl.Status),
                                            new JProperty("Subject", cl.Subject),
                                            new JProperty("Issuer", cl.Issuer),
                                            new JProperty("SerialNumber", cl.SerialNumber),
                                            new JProperty("SignatureAlgorithm", cl.SignatureAlgorithm),
                                            new JProperty("ValidFrom", cl.ValidFrom),
                                            new JProperty("ValidTo", cl.ValidTo),
                                            new JProperty("SubjectPublicKeyInfo", cl.SubjectPublicKeyInfo),
                                            new JProperty("FingerPrint", cl.FingerPrint)
                                            )
                                        );

            // CA objects match the client objects plus a Type property after Status.
            caCert = new JArray(
                                        from ca in caCertList
                                        orderby( ca.Index )
                                        select new JObject(
                                            new JProperty( "Index", ca.Index ),
                                            new JProperty( "Status", ca.Status ),
                                            new JProperty("Type", ca.Type),
                                            new JProperty( "Subject", ca.Subject ),
                                            new JProperty( "Issuer", ca.Issuer ),
                                            new JProperty( "SerialNumber", ca.SerialNumber ),
                                            new JProperty( "SignatureAlgorithm", ca.SignatureAlgorithm ),
                                            new JProperty( "ValidFrom", ca.ValidFrom ),
                                            new JProperty( "ValidTo", ca.ValidTo ),
                                            new JProperty( "SubjectPublicKeyInfo", ca.SubjectPublicKeyInfo ),
                                            new JProperty( "FingerPrint", ca.FingerPrint )
                                            )
                                        );

         
            // ExtendedModelID joins a fixed prefix, PrinterModel and UIBModel, and API_VERSION:
            // with model "M1", UIB "U2" and version "3" its tail reads "M1_U2@@3".
            JObject certificateList = new JObject(
                                new JProperty("CertificateList",
                                    new JObject(
                                        new JProperty("PrinterID", GeneralInfo.PrinterID),
                                        new JProperty("ExtendedModelID", "Mivolix@@" + GeneralInfo.PrinterModel + "_" + GeneralInfo.UIBModel + "@@" + conf.API_VERSION),
                                        new JProperty("ClientCertificates", clientCert),
                                        new JProperty("CACertificates", caCert)
                                        )
                                    )
                                );

            // Formatting.None renders the whole object on one line with no indentation.
            return certificateList.ToString(Formatting.None);
        }

        /// <summary>
        /// Writes TCP/IP first and DNS only if that succeeded, and resets the printer only after
        /// both succeed; otherwise returns -1.
        /// </summary>
        public override int WriteWiredLanSettingsToPrinter( string ipAddressSettingMethod,
                                                            string usingAPIPA,
                                                            string ipAddress,
                                                            string subnetMask,
                                                            string gateway,
                                                            string usingARPPing,
                                                            string dnsServerSettingMethod,
                                                            string dnsServerIPAddress1,
                                                            string dnsServerIPAddress2,
                                                            string dnsServerIPAddress3 )
        {
            // first set the TCP/IP configuration
            int rc = WriteWiredTCPIPSettings( ipAddressSettingMethod, usingAPIPA, ipAddress, subnetMask, gateway, usingARPPing );


            // now write the DNS settings
            if( rc == 0 )
            {
                // The DNS step only runs after a successful TCP/IP write, so a TCP/IP failure
                // leaves the DNS settings on the printer unchanged.
                rc = WriteDNSSettings( dnsServerSettingMethod, dnsServerIPAddress1, dnsServerIPAddress2, dnsServerIPAddress3 );

                if( rc == 0 )
                {
                    // ResetPrinter's own result is ignored; 0 is returned once both writes
                    // succeeded.
                    ResetPrinter();
                    return 0;
                }
            }

            return -1;

        }




        /*
        * This method writes wired TCP/IP settings to the printer.
        */
        private int WriteWiredTCPIPSettings( string ipAddressSettingMethod,
                                             string usingAPIPA,
                                             string ipAddress,
                                             string subnetMask,
                                             string gateway,
                                             string usingARPPing )
        {
            // Always "True", so the branch below always sends W_PRIP1=1.
            string prioritizeIPv4 = "True";
            int rc = -1;
            string postData = "";
            WriteToLogFile( "Writing wired TCP/IP settings to printer", "None" );

            // Only the exact, case-sensitive text "Manual" selects W_IP8=1; every other value,
            // including "manual", sends 4.
            if( ipAddressSettingMethod == "Manual" )
            {
                postData = "W_IP8=1";
            }
            else
            {
                postData = "W_IP8=4";
            }


            // Address, mask and gateway are sent in every case, also when the method is not
            // "Manual".
            postData = postData + "&W_IP1=" + QueryValue( ipAddress );
            postData = postData + "&W_IP2=" + QueryValue( subnetMask );
            postData = postData + "&W_IP3=" + QueryValue( gateway );
            // StartsWith("T") is case-sensitive: "True" gives 1, while "true" or "Enable" give 0.
            if( usingAPIPA.StartsWith( "T" ) )
            {
                postData = postData + "&W_IP10=1";
            }
            else
            {
                postData = postData + "&W_IP10=0";
            }

            if( usingARPPing.StartsWith( "T" ) )
            {
                postData = postData + "&W_IP11=1";
            }
            else
            {
                postData = postData + "&W_IP11=0";
            }
            // %7B and %7D are percent-encoded braces, so this parameter and the {R_WLH...} ones in
            // the wireless write reach the printer with brace names.
            postData = postData + "&%7BRP_IP12E2%7D=Enable";

            if( prioritizeIPv4.StartsWith( "T" ) )
            {
                postData = postData + "&W_PRIP1=1";
            }
            else
            {
                postData = postData + "&W_PRIP1=0";
            }

            // Sends the TCP/IP form as a GET query to the IPv4 settings endpoint with a 60000 ms
            // timeout.
            string response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/tcp_setv4.cgi?" + postData,
                                                       "", UserName, Password, "Basic", 60000 );


            // Failure phrases are tested before "OK", so a reply containing both "Operation has
            // failed" and "OK" counts as a failure; only a reply with "OK" and neither phrase
            // returns 0.
            if( response.IndexOf( "Operation has failed" ) > -1 )
            {
                WriteToLogFile( "Error writing wired TCP/IP settings to the printer: " + Printer.GetErrorMessage( response ), "None" );
            }
            else
            if( response.IndexOf( "try again" ) > -1 )
            {
                WriteToLogFile( "Error writing wired TCP/IP settings to the printer: " + Printer.GetErrorMessage( response ), "None" );
            }
            else
            if( response.IndexOf( "OK" ) > -1 )
            {
                WriteToLogFile( "Writing wired TCP/IP settings succeeded.", "None" );
                rc = 0;
            }
            else
            {
                WriteToLogFile( "Error writing wired TCP/IP settings to the printer: " + Tools.Tools.ExtractTextFromHTML( response ), "None" );
            }


            return rc;
        }



        /*
        * This method writes the DNS settings to the printer.
        */
        private int WriteDNSSettings( string dnsServerSettingMethod,
                                      string dnsServerIPAddress1,
                                      string dnsServerIPAddress2,
                                      string dnsServerIPAddress3 )
        {
            // Returns 0 only when the reply contains "OK" and no "Operation has failed"; all other
            // paths log and return -1.
            int rc = -1;
            string postData = "";

            // Only exact "Manual" sends the three server addresses; otherwise only W_DS1=0 goes
            // out and the addresses are not sent.
            if( dnsServerSettingMethod == "Manual" )
            {
                postData = "W_DS1=1";
                postData = postData + "&W_DS2=" + QueryValue( dnsServerIPAddress1 );
                postData = postData + "&W_DS3=" + QueryValue( dnsServerIPAddress2 );
                postData = postData + "&W_DS4=" + QueryValue( dnsServerIPAddress3 );
            }
            else
            {
                postData = "W_DS1=0";
            }


            // Defaults used when the DNS page cannot be read; when it can, the host-name settings
            // already on the printer are read back and sent again, so this write keeps them.
            string acquireHostName = "Enable";
            string hostName = "TM-T88VI";
            string domainName = "";
            string registerInterface = "Disable";
            // The current DNS page is read before writing; an empty reply is not an error here and
            // just keeps the defaults.
            string response = REST.SendToPrinter(REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/cdns.htm", "", UserName, Password, "Basic", 60000);
            if (!string.IsNullOrEmpty(response))
            {
                acquireHostName = Tools.Tools.GetSubString4(response, ">Acquire Host Name and Domain Name Automatically<", "<option SELECTED", ">", "</option>");
                hostName = Tools.Tools.GetSubString4(response, ">Host Name<", "name=\"W_DS9\"", "value=\"", "\"");
                domainName = Tools.Tools.GetSubString4(response, ">Domain Name<", "name=\"W_DS10\"", "value=\"", "\"");
                registerInterface = Tools.Tools.GetSubString4(response, ">Register the Network Interface's Address to DNS Server<", "<option SELECTED", ">", "</option>");
            }

            // A setting starting with "D", such as "Disable", sends W_DS5=1 together with the host
            // and domain names read back; otherwise W_DS5=0 and no names are sent. With the
            // "Enable" default, W_DS5=0.
            if( acquireHostName.StartsWith("D") )
            {
                postData = postData + "&W_DS5=1";
                postData = postData + "&W_DS9=" + QueryValue( hostName );
                postData = postData + "&W_DS10=" + QueryValue( domainName );
            }
            else
            {
                postData = postData + "&W_DS5=0";
            }
         

            // W_DS11 follows the register-interface setting read above: it sends 0 when that
            // setting starts with "D", otherwise 1.
            if( registerInterface.StartsWith( "D" ) )
            {
                postData = postData + "&W_DS11=0";
            }
            else
            {
                postData = postData + "&W_DS11=1";
            }

            // Sends the assembled DNS form as a GET query to the DNS settings endpoint.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/dns_set.cgi?" + postData,
                                                      "", UserName, Password, "Basic", 60000 );


            // "OK" counts only without "Operation has failed", so a page containing both is
            // treated as a failure, as in the TCP/IP write.
            if( response.IndexOf( "OK" ) > -1 && response.IndexOf( "Operation has failed" ) == -1 )
            {
                WriteToLogFile( "Writing DNS settings succeeded.", "None" );
                rc = 0;
            }
            else
            if( response.IndexOf( "Operation has failed" ) > -1 )
            {
                WriteToLogFile( "Error writing DNS settings to the printer: " + Printer.GetErrorMessage( response ), "None" );
            }
            else
            {
                WriteToLogFile( "Error writing DNS settings to the printer: " + Tools.Tools.ExtractTextFromHTML( response ), "None" );
            }


            return rc;
        }




        /// <summary>
        /// Runs all three writes, general, TCP/IP and DNS, regardless of earlier failures, and
        /// resets the printer only when all return 0.
        /// </summary>
        public override int WriteWirelessLanSettingsToPrinter( string networkMode,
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
                                                               string dnsServerIPAddress3 )
        {
            // Every setting is passed through unchanged; WriteWirelessGeneralSettings maps the
            // text values to the printer's form codes.
            int generalResult = WriteWirelessGeneralSettings( networkMode, ssid, adhocChannel, communicationStandard, authenticationMethod,
                                                  encryptionMethod, defaultWEPKey, wepKey1, wepKey2, wepKey3, wepKey4,
                                                  presharedKey, eapMethod, eapIdentity, peapPassword, eapCaCert, eapClCert, eapAnonymousIdentity );

            // Writes to the same TCP/IP endpoint as the wired path, and its log lines mention
            // wired settings.
            int tcpipResult = WriteWirelessTCPIPSettings( ipAddressSettingMethod, usingAPIPA, ipAddress, subnetMask, gateway, usingARPPing );

            // DNS is written even if either earlier step failed.
            int dnsResult = WriteDNSSettings( dnsServerSettingMethod, dnsServerIPAddress1, dnsServerIPAddress2, dnsServerIPAddress3 );

            // A single failing step makes the result -1 and skips the reset, though the steps that
            // succeeded remain written on the printer.
            if( generalResult == 0 && tcpipResult == 0 && dnsResult == 0 )
            {
                ResetPrinter();
                return 0;
            }

            return -1;
        }

        /*
        * This method writes the general wireless settings.
        */
        private int WriteWirelessGeneralSettings( string networkMode,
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
                                                  string eapAnonymousIdentity )
        {
            // Returns 0 when the reply contains "OK" and none of the failure phrases checked at
            // the end; otherwise -1.
            int rc = -1;
            string postData = "";

            string response = "";

            WriteToLogFile( "Writing wireless general settings to printer", "None" );


            // The query starts with a fixed {R_WLH32}=2 parameter.
            postData = "%7BR_WLH32%7D=2";

            // Exact "802.11b/g/n" sets W_WL1 and W_WL30 to 1; "Auto" and any other text set both
            // to 6.
            switch( communicationStandard )
            {
                case "802.11b/g/n":
                    {
                        postData = postData + "&W_WL1=1";
                        postData = postData + "&W_WL30=1";
                        break;
                    }
                case "Auto":
                    {
                        postData = postData + "&W_WL1=6";
                        postData = postData + "&W_WL30=6";
                        break;
                    }
                default:
                    postData = postData + "&W_WL1=6";
                    postData = postData + "&W_WL30=6";
                    break;
            }

            // Exact "Ad-Hoc" gives W_WL2=2; "Infrastructure" and anything else give 1.
            switch( networkMode )
            {
                case "Infrastructure":
                    {
                        postData = postData + "&W_WL2=1";
                        break;
                    }
                case "Ad-Hoc":
                    {
                        postData = postData + "&W_WL2=2";
                        break;
                    }
                default:
                    postData = postData + "&W_WL2=1";
                    break;
            }

            // The SSID is percent-encoded; {R_WLH2}=0 follows as a fixed value.
            postData = postData + "&W_WL21=" + QueryValue( ssid );
            postData = postData + "&%7BR_WLH2%7D=0";


            // Tests run in order and the first match wins. "None" gives 1/1, WEP with "64" gives
            // 2/2, WEP with "128" gives 3/3, exact "WPA-PSK" gives 5/1, exact "WPA2-PSK" gives
            // 8/1, and any text with "Enterprise" gives 9/1; anything else, such as "WPA2-PSK
            // (AES)", falls back to 1/1.
            if( encryptionMethod == "None" )
            {
                postData = postData + "&W_WL4=1";
                postData = postData + "&W_WL23=1";
            }
            else
            if( encryptionMethod.Contains( "WEP" ) && encryptionMethod.Contains( "64" ) )
            {
                postData = postData + "&W_WL4=2";
                postData = postData + "&W_WL23=2";
            }
            else
            if( encryptionMethod.Contains( "WEP" ) && encryptionMethod.Contains( "128" ) )
            {
                postData = postData + "&W_WL4=3";
                postData = postData + "&W_WL23=3";
            }
            else
            if( encryptionMethod == "WPA-PSK" )
            {
                postData = postData + "&W_WL4=5";
                postData = postData + "&W_WL23=1";
            }
            else
            if( encryptionMethod == "WPA2-PSK" )
            {
                postData = postData + "&W_WL4=8";
                postData = postData + "&W_WL23=1";
            }
            else
            if( encryptionMethod.Contains( "Enterprise" ) )
            {
                postData = postData + "&W_WL4=9";
                postData = postData + "&W_WL23=1";
            }
            else
            {
                postData = postData + "&W_WL4=1";
                postData = postData + "&W_WL23=1";
            }



            // The pre-shared key is sent whatever encryption is chosen, empty when not given.
            postData = postData + "&W_WL5=" + QueryValue( presharedKey );

            // An else chain, so the first digit found in order 1 to 4 wins: "Key 3" gives 3, text
            // with both "1" and "4" gives 1, and no digit gives 1.
            if( defaultWEPKey.Contains( "1" ) )
            {
                postData = postData + "&W_WL6=1";
            }
            else
            if( defaultWEPKey.Contains( "2" ) )
            {
                postData = postData + "&W_WL6=2";
            }
            else
            if( defaultWEPKey.Contains( "3" ) )
            {
                postData = postData + "&W_WL6=3";
            }
            else
            if( defaultWEPKey.Contains( "4" ) )
            {
                postData = postData + "&W_WL6=4";
            }
            else
            {
                postData = postData + "&W_WL6=1";
            }

            // All four WEP keys are always sent, and W_WL24 to W_WL27 are fixed at 2.
            postData = postData + "&W_WL7=" + QueryValue( wepKey1 );
            postData = postData + "&W_WL8=" + QueryValue( wepKey2 );
            postData = postData + "&W_WL9=" + QueryValue( wepKey3 );
            postData = postData + "&W_WL10=" + QueryValue( wepKey4 );
            postData = postData + "&W_WL24=2";
            postData = postData + "&W_WL25=2";
            postData = postData + "&W_WL26=2";
            postData = postData + "&W_WL27=2";

            // Exact, case-sensitive names: "OpenSystem" 1, "SharedKey" 2, "Auto" 3; anything else
            // becomes 1.
            switch( authenticationMethod )
            {
                case "OpenSystem":
                    {
                        postData = postData + "&W_WL11=1";
                        break;
                    }
                case "SharedKey":
                    {
                        postData = postData + "&W_WL11=2";
                        break;
                    }
                case "Auto":
                    {
                        postData = postData + "&W_WL11=3";
                        break;
                    }
                default:
                    postData = postData + "&W_WL11=1";
                    break;
            }

            // "EAP-TLS" 1, "PEAP-TLS" 2, "PEAP/MSCHAPv2" 3; any other text, including empty,
            // becomes 1.
            switch( eapMethod )
            {
                case "EAP-TLS":
                    {
                        postData = postData + "&W_WL12=1";
                        break;
                    }
                case "PEAP-TLS":
                    {
                        postData = postData + "&W_WL12=2";
                        break;
                    }
                case "PEAP/MSCHAPv2":
                    {
                        postData = postData + "&W_WL12=3";
                        break;
                    }
                default:
                    postData = postData + "&W_WL12=1";
                    break;
            }

            // eapClCert
            if( eapClCert == "" )
            {
                // Empty selects 1. Otherwise slot n maps to n + 1 by the first digit found in
                // order 1 to 3, so "Cert 2" sends 3, and text with none of those digits sends 1.
                postData = postData + "&W_WL13=1";
            }
            else
            if( eapClCert.Contains( "1" ) )
            {
                postData = postData + "&W_WL13=2";
            }
            else
            if( eapClCert.Contains( "2" ) )
            {
                postData = postData + "&W_WL13=3";
            }
            else
            if( eapClCert.Contains( "3" ) )
            {
                postData = postData + "&W_WL13=4";
            }
            else
            {
                postData = postData + "&W_WL13=1";
            }

            // Identity and password are encoded; W_WL20 is fixed at 0, and W_WL16 is sent with an
            // empty value.
            postData = postData + "&W_WL14=" + QueryValue( eapIdentity );
            postData = postData + "&W_WL15=" + QueryValue( peapPassword );
            postData = postData + "&W_WL20=0";
            postData = postData + "&W_WL16=";


            // eapCaCert
            if( eapCaCert == "" )
            {
                // Empty selects 1; otherwise CA slot n maps to n + 1, so "CA 7" sends 8.
                postData = postData + "&W_WL17=1";
            }
            else
            if( eapCaCert.Contains( "10" ) )
            {
                // "10" has to be tested before "1", because "10" also contains "1" and would
                // otherwise send 2 instead of 11.
                postData = postData + "&W_WL17=11";
            }
            else
            if( eapCaCert.Contains( "1" ) )
            {
                postData = postData + "&W_WL17=2";
            }
            else
            if( eapCaCert.Contains( "2" ) )
            {
                postData = postData + "&W_WL17=3";
            }
            else
            if( eapCaCert.Contains( "3" ) )
            {
                postData = postData + "&W_WL17=4";
            }
            else
            if( eapCaCert.Contains( "4" ) )
            {
                postData = postData + "&W_WL17=5";
            }
            else
            if( eapCaCert.Contains( "5" ) )
            {
                postData = postData + "&W_WL17=6";
            }
            else
            if( eapCaCert.Contains( "6" ) )
            {
                postData = postData + "&W_WL17=7";
            }
            else
            if( eapCaCert.Contains( "7" ) )
            {
                postData = postData + "&W_WL17=8";
            }
            else
            if( eapCaCert.Contains( "8" ) )
            {
                postData = postData + "&W_WL17=9";
            }
            else
            if( eapCaCert.Contains( "9" ) )
            {
                postData = postData + "&W_WL17=10";
            }
            else
            {
                postData = postData + "&W_WL17=1";
            }


            // The anonymous identity is encoded; W_WL19=3 and W_WL29=0 are fixed.
            postData = postData + "&W_WL18=" + QueryValue( eapAnonymousIdentity );
            postData = postData + "&W_WL19=3";
            postData = postData + "&W_WL29=0";
            // A literal ";" closes the query string after the last parameter.
            postData = postData + ";";

            // Sends the whole wireless form as one GET query to the wireless settings endpoint.
            response = REST.SendToPrinter( REST.HTTPVerbs.GET, GeneralInfo.IPAddress + "/webconfig/wireless_set.cgi?" + postData,
                                                       "", UserName, Password, "Basic", 60000 );

            // Here any "failed" in the reply counts as an error, a wider test than the "Operation
            // has failed" used by the TCP/IP and DNS writes; "try again" is checked next and "OK"
            // only after both.
            if( response.IndexOf( "failed" ) > -1 )
            {
                WriteToLogFile( "Error writing general wireless settings to the printer: " + Printer.GetErrorMessage( response ), "None" );
            }
            else
            if( response.IndexOf( "try again" ) > -1 )
            {
                WriteToLogFile( "Error writing general wireless settings to the printer: " + Printer.GetErrorMessage( response ), "None" );
            }
            else
            if( response.IndexOf( "OK" ) > -1 )
            {
                WriteToLogFile( "Writing general wireless settings succeeded.", "None" );
                rc = 0;
            }
            else
            {
                WriteToLogFile( "Error writing general wireless settings to the printer: " + Tools.Tools.ExtractTextFromHTML( response ), "None" );
            }

            return rc;
        }


        /*
        * This method writes the wireless TCP/IP settings to the printer
        */
        private int WriteWirelessTCPIPSettings( string ipAddressSettingMethod,
                                               string usingAPIPA,
                                               string ipAddress,
                                               string subnetMask,
                                               string gateway,
                                               string usingARPPing )
        {
            // Shares the wired TCP/IP endpoint and parameters, so there is no separate wireless
            // TCP/IP form.
            return WriteWiredTCPIPSettings( ipAddressSettingMethod, usingAPIPA, ipAddress, subnetMask, gateway, usingARPPing );
        }

        /*
        * This method percent-encodes a value for use in a query string.
        */
        private static string QueryValue( string value )
        {
            // Null becomes an empty string, and Uri.EscapeDataString percent-encodes the rest: "a
            // b&c" becomes "a%20b%26c".
            return Uri.EscapeDataString( value ?? "" );
        }





    }
}
