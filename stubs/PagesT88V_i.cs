// Stand-in, not the real device: the web configuration of a TM-T88V-i (replaces its /webconfig/*.cgi
// pages as PrinterT88V_i calls them, Digest) and its firmware-update endpoint
// /firmware-update/firmware-update/ as FirmwareUpdateT88V_i drives it (multipart XML requests).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace BriviBex.Stubs
{
    /// <summary>
    /// Serves a PrinterStandIn's configuration over HTTP, holding the printer's lock for each
    /// request. GET pages build JSON from printer.Values entries that SetDefaults creates, and .cgi
    /// POSTs write form fields back through Store, change the password, or factory-reset; unmatched
    /// paths or methods give null. POSTs under /firmware-update/ are parsed as multipart and
    /// answered with XML inside an update element. An accepted image is appended to
    /// FirmwareUploads, and a non-empty after-version from the request replaces FirmwareVersion.
    /// The wireless MAC reported is the wired one with its first two characters replaced by 02.
    /// </summary>
    public class T88ViPages : ModelPages
    {
        static readonly string[] TcpipNames = { "IPAddressSettingMethod", "APIPA", "IPAddress", "SubnetMask", "Gateway", "DNSServerSettingMethod", "DNSServerIPAddress1", "DNSServerIPAddress2", "DNSServerIPAddress3" };
        static readonly string[] WirelessNames = { "NetworkMode", "SSID", "AdhocChannel", "CommunicationStandard", "AuthenticationMethod", "EncryptionMethod", "DefaultWEPKey", "WEPKey1", "WEPKey2", "WEPKey3", "WEPKey4", "PresharedKey", "EapMethod", "EapIdentity", "PeapPassword", "EapCaCerts", "EapClCerts", "EapAnonymousIdentity" };
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);   // bytes <-> chars one to one
        const string EposNamespace = "http://www.mivolix-pos.com/schemas/2012/02/epos-utility";

        public override bool UsesDigest
        {
            get { return true; }
        }

        public override void SetDefaults(PrinterStandIn printer)
        {
            Dictionary<string, string> v = printer.Values;
            v["General.Administrator"] = "";
            v["General.Location"] = "";
            v["General.ePOSDeviceVersion"] = "4.1";
            v["Wired.IPAddressSettingMethod"] = "Auto";
            v["Wired.APIPA"] = "Enable";
            v["Wired.IPAddress"] = printer.IP;
            v["Wired.SubnetMask"] = "255.0.0.0";
            v["Wired.Gateway"] = "0.0.0.0";
            v["Wired.DNSServerSettingMethod"] = "Auto";
            v["Wired.DNSServerIPAddress1"] = "0.0.0.0";
            v["Wired.DNSServerIPAddress2"] = "0.0.0.0";
            v["Wired.DNSServerIPAddress3"] = "0.0.0.0";
            v["Wireless.HardwareVersion"] = "1.00";
            v["Wireless.SoftwareVersion"] = "1.00";
            v["Wireless.Region"] = "Europe";
            v["Wireless.NetworkMode"] = "Infrastructure";
            v["Wireless.SSID"] = "";
            v["Wireless.AdhocChannel"] = "11";
            v["Wireless.CommunicationStandard"] = "802.11b/g/n";
            v["Wireless.AuthenticationMethod"] = "OpenSystem";
            v["Wireless.EncryptionMethod"] = "None";
            v["Wireless.DefaultWEPKey"] = "WEPKey1";
            v["Wireless.WEPKey1"] = "";
            v["Wireless.WEPKey2"] = "";
            v["Wireless.WEPKey3"] = "";
            v["Wireless.WEPKey4"] = "";
            v["Wireless.PresharedKey"] = "";
            v["Wireless.EapMethod"] = "EAPTLS";
            v["Wireless.EapIdentity"] = "";
            v["Wireless.PeapPassword"] = "";
            v["Wireless.EapCaCerts"] = "noCLcert";
            v["Wireless.EapClCerts"] = "noCLcert";
            v["Wireless.EapAnonymousIdentity"] = "";
            v["Wireless.IPAddressSettingMethod"] = "Auto";
            v["Wireless.APIPA"] = "Enable";
            v["Wireless.IPAddress"] = "0.0.0.0";
            v["Wireless.SubnetMask"] = "0.0.0.0";
            v["Wireless.Gateway"] = "0.0.0.0";
            v["Wireless.DNSServerSettingMethod"] = "Auto";
            v["Wireless.DNSServerIPAddress1"] = "0.0.0.0";
            v["Wireless.DNSServerIPAddress2"] = "0.0.0.0";
            v["Wireless.DNSServerIPAddress3"] = "0.0.0.0";
        }

        public override PageReply Handle(PrinterStandIn printer, PageRequest request)
        {
            lock (printer)
            {
                if (request.Path.StartsWith("/firmware-update/") && request.Method == "POST")
                {
                    return FirmwareUpdate(printer, request);
                }

                if (request.Method == "GET")
                {
                    switch (request.Path)
                    {
                        case "/webconfig/info_general.cgi":
                            return Json(InfoGeneral(printer));
                        case "/webconfig/config_tcpip_wired.cgi":
                            return Json("{\"Response\":{\"Success\":\"true\"},\"WiredNetwork\":" + Fields(printer, "Wired.", TcpipNames) + "}");
                        case "/webconfig/config_general_wireless.cgi":
                            return Json("{\"Response\":{\"Success\":\"true\"},\"WirelessLinkLayer\":" + Fields(printer, "Wireless.", WirelessNames) + "}");
                        case "/webconfig/config_tcpip_wireless.cgi":
                            return Json("{\"Response\":{\"Success\":\"true\"},\"WirelessNetwork\":" + Fields(printer, "Wireless.", TcpipNames) + "}");
                    }
                    return null;
                }

                if (request.Method != "POST")
                {
                    return null;
                }
                switch (request.Path)
                {
                    case "/webconfig/set_tcpip_wired.cgi":
                        Store(printer, "Wired.", request);
                        return Page("TCP/IP", "Setting changes have been accepted.");
                    case "/webconfig/set_general_wireless.cgi":
                        Store(printer, "Wireless.", request);
                        return Page("Wireless LAN", "Operation is complete.");
                    case "/webconfig/set_tcpip_wireless.cgi":
                        Store(printer, "Wireless.", request);
                        return Page("TCP/IP (Wireless)", "Setting changes have been accepted.");
                    case "/webconfig/set_password.cgi":
                        return SetPassword(printer, request);
                    case "/webconfig/set_reset.cgi":
                        if (request.Form["Operation"] != "FactoryDefault")
                        {
                            return Failed("Reset", "Operation has failed. Unknown operation.");
                        }
                        printer.FactoryReset();
                        return Page("Reset", "Operation is complete. The printer restarts with its factory settings.");
                }
                return null;
            }
        }

        static string InfoGeneral(PrinterStandIn printer)
        {
            Dictionary<string, string> v = printer.Values;
            string wirelessMac = printer.MACAddress.Length > 2 ? "02" + printer.MACAddress.Substring(2) : "";
            return "{\"Response\":{\"Success\":\"true\"}," +
                "\"General\":{\"Administrator\":" + Q(v["General.Administrator"]) + ",\"Location\":" + Q(v["General.Location"]) +
                ",\"SoftwareVersion\":" + Q(printer.FirmwareVersion) + ",\"ePOSDeviceVersion\":" + Q(v["General.ePOSDeviceVersion"]) +
                ",\"PrinterSerialNumber\":" + Q(printer.SerialNumber) + "}," +
                "\"Wired\":{\"MACAddress\":" + Q(printer.MACAddress) + "}," +
                "\"Wireless\":{\"MACAddress\":" + Q(wirelessMac) + ",\"HardwareVersion\":" + Q(v["Wireless.HardwareVersion"]) +
                ",\"SoftwareVersion\":" + Q(v["Wireless.SoftwareVersion"]) + ",\"CommunicationStandard\":" + Q(v["Wireless.CommunicationStandard"]) +
                ",\"NetworkMode\":" + Q(v["Wireless.NetworkMode"]) + ",\"SSID\":" + Q(v["Wireless.SSID"]) + ",\"Region\":" + Q(v["Wireless.Region"]) +
                ",\"AdhocChannel\":" + Q(v["Wireless.AdhocChannel"]) + ",\"AccessPoint\":\"\",\"SignalCondition\":\"Unavailable\"}}";
        }

        // The class looks for "OK", which REST's "Response Status: OK" line also holds: a refusal is
        // answered 400.
        static PageReply SetPassword(PrinterStandIn printer, PageRequest request)
        {
            string refusal = ChangePassword(printer, request);
            return refusal == null ? Page("Password", "OK. The password has been changed.") : Failed("Password", refusal);
        }

        // ---------- Firmware update (FirmwareUpdateT88V_i) ----------

        // Empty POST and GetInformation: the update status. Any other request type: one data section
        // (part "file"), accepted when its MD5 matches file-digest.
        static PageReply FirmwareUpdate(PrinterStandIn printer, PageRequest request)
        {
            Dictionary<string, string> parts = ReadParts(request);
            string xml;
            if (!parts.TryGetValue("request", out xml) || xml.Contains("type=\"GetInformation\""))
            {
                return Xml("<response success=\"true\">" +
                    "<model-name>" + Enc(printer.PrinterType) + "</model-name>" +
                    "<version>" + Enc(printer.FirmwareVersion) + "</version>" +
                    "<destination>Standard</destination>" +
                    "<model-type>" + Enc(printer.Model) + "</model-type>" +
                    "<status>Idle</status><additional-data></additional-data>" +
                    "</response>");
            }

            string file;
            if (!parts.TryGetValue("file", out file))
            {
                return Xml("<response success=\"false\"><reason>No file part</reason></response>");
            }
            byte[] image = Latin1.GetBytes(file);
            if (!string.Equals(Md5(image), Between(xml, "<file-digest value=\"", "\""), StringComparison.OrdinalIgnoreCase))
            {
                return Xml("<response success=\"false\"><reason>File digest does not match</reason></response>");
            }

            printer.FirmwareUploads.Add(image);
            string version = Between(xml, "<after-version>", "</after-version>");
            if (version != "")
            {
                printer.FirmwareVersion = version;
            }
            return Xml("<response success=\"true\"/>");
        }

        // multipart/form-data parts by name; contents as Latin-1 text (bytes kept one to one).
        static Dictionary<string, string> ReadParts(PageRequest request)
        {
            Dictionary<string, string> parts = new Dictionary<string, string>();
            int at = request.ContentType.IndexOf("boundary=");
            if (at < 0)
            {
                return parts;
            }
            string boundary = "--" + request.ContentType.Substring(at + 9).Split(';')[0].Trim('"', ' ');
            string[] pieces = Latin1.GetString(request.Body).Split(new[] { boundary }, StringSplitOptions.None);
            for (int i = 1; i < pieces.Length; i++)
            {
                int headEnd = pieces[i].IndexOf("\r\n\r\n");
                if (headEnd < 0)
                {
                    continue;   // the closing "--"
                }
                string content = pieces[i].Substring(headEnd + 4);
                if (content.EndsWith("\r\n"))
                {
                    content = content.Substring(0, content.Length - 2);
                }
                parts[Between(pieces[i].Substring(0, headEnd), "name=\"", "\"")] = content;
            }
            return parts;
        }

        static PageReply Xml(string response)
        {
            return new PageReply
            {
                ContentType = "text/xml",
                Body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<epos-utility xmlns=\"" + EposNamespace + "\"><update>" + response + "</update></epos-utility>"
            };
        }

        // ---------- Helpers ----------

        static string Fields(PrinterStandIn printer, string prefix, string[] names)
        {
            List<string> fields = new List<string>();
            foreach (string name in names)
            {
                fields.Add("\"" + name + "\":" + Q(printer.Values[prefix + name]));
            }
            return "{" + string.Join(",", fields) + "}";
        }

        static PageReply Json(string json)
        {
            return new PageReply { ContentType = "application/json", Body = json };
        }

        static PageReply Page(string title, string text)
        {
            return new PageReply { Body = "<html><head><title>" + title + "</title></head><body><p>" + Enc(text) + "</p></body></html>" };
        }

        // A refusal: 400, so REST's reply holds no "OK".
        static PageReply Failed(string title, string text)
        {
            PageReply reply = Page(title, text);
            reply.Status = 400;
            return reply;
        }

        static string Q(string value)
        {
            return HttpUtility.JavaScriptStringEncode(value ?? "", true);
        }

        static string Enc(string value)
        {
            return HttpUtility.HtmlEncode(value ?? "");
        }

        static string Between(string text, string start, string end)
        {
            int from = text.IndexOf(start);
            if (from < 0)
            {
                return "";
            }
            from += start.Length;
            int to = text.IndexOf(end, from);
            return to < 0 ? "" : text.Substring(from, to - from);
        }

        static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower();
            }
        }
    }
}
