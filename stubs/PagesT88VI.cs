// Stand-in, not the real device: the web-configuration pages of a TM-T88VI as
// src/BriviBex/PrinterT88VI.cs calls them (status, TCP/IP, DNS and wireless pages and their .cgi
// writes, password change, factory reset, certificate import and list), and the firmware upload
// /webconfig/firmware_update.cgi of FirmwareUpdateT88VI. WebConfigPages holds the pages the
// TM-T88VI and the UB-E04 share. State: printer.Values, keyed by the form field names (W_...) the
// class sends, plus "Location", "AdministratorName" and "Channel".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace BriviBex.Stubs
{
    /// <summary>Status, TCP/IP, DNS and wireless pages, their writes, password change and factory reset.</summary>
    public abstract class WebConfigPages : ModelPages
    {
        // Folder of the .cgi calls: "/webconfig" or ""
        protected string CgiFolder = "/webconfig";

        // Select options as code, text pairs: the texts the model's class maps back to the codes
        protected string[] Standards = { "1", "802.11b/g/n", "6", "Auto" };
        protected string[] NetworkModes = { "1", "Infrastructure", "2", "Ad-Hoc" };
        protected string[] Authentications = { "1", "OpenSystem", "2", "SharedKey", "3", "Auto" };
        protected string[] Encryptions = { "1", "None", "2", "WEP(64bit)", "3", "WEP(128bit)", "5", "WPA-PSK", "8", "WPA2-PSK", "9", "WPA2-Enterprise" };
        static readonly string[] WepKeys = { "1", "Key 1", "2", "Key 2", "3", "Key 3", "4", "Key 4" };
        static readonly string[] EapTypes = { "1", "EAP-TLS", "2", "PEAP-TLS", "3", "PEAP/MSCHAPv2" };
        static readonly string[] ClientSlots = { "1", "", "2", "Certificate 1", "3", "Certificate 2", "4", "Certificate 3" };
        static readonly string[] CaSlots = { "1", "", "2", "Certificate 1", "3", "Certificate 2", "4", "Certificate 3", "5", "Certificate 4", "6", "Certificate 5", "7", "Certificate 6", "8", "Certificate 7", "9", "Certificate 8", "10", "Certificate 9", "11", "Certificate 10" };
        static readonly string[] Channels = { "1", "1", "2", "2", "3", "3", "4", "4", "5", "5", "6", "6", "7", "7", "8", "8", "9", "9", "10", "10", "11", "11", "12", "12", "13", "13" };
        static readonly string[] EnableDisable = { "1", "Enable", "0", "Disable" };
        static readonly string[] AutoEnable = { "0", "Enable", "1", "Disable" };   // W_DS1, W_DS5: 0 = automatic

        public override void SetDefaults(PrinterStandIn printer)
        {
            Dictionary<string, string> v = printer.Values;
            v["Location"] = "";
            v["AdministratorName"] = "";
            v["W_IP8"] = "4";                       // 1 manual, 4 automatic
            v["W_IP1"] = printer.IP;
            v["W_IP2"] = "255.255.255.0";
            v["W_IP3"] = printer.IP.Substring(0, printer.IP.LastIndexOf('.')) + ".1";
            v["W_IP10"] = "1";                      // APIPA
            v["W_IP11"] = "1";                      // ARP + Ping
            v["W_DS1"] = "0";
            v["W_DS2"] = "0.0.0.0";
            v["W_DS3"] = "0.0.0.0";
            v["W_DS4"] = "0.0.0.0";
            v["W_DS5"] = "0";
            v["W_DS9"] = printer.Model;
            v["W_DS10"] = "";
            v["W_DS11"] = "0";
            v["W_WL2"] = "1";
            v["W_WL21"] = "";
            v["Channel"] = "11";
            v["W_WL1"] = "6";
            v["W_WL11"] = "1";
            v["W_WL4"] = "1";
            v["W_WL6"] = "1";
            v["W_WL7"] = "";
            v["W_WL8"] = "";
            v["W_WL9"] = "";
            v["W_WL10"] = "";
            v["W_WL5"] = "";
            v["W_WL12"] = "1";
            v["W_WL14"] = "";
            v["W_WL15"] = "";
            v["W_WL17"] = "1";
            v["W_WL13"] = "1";
            v["W_WL18"] = "";
        }

        public override PageReply Handle(PrinterStandIn printer, PageRequest request)
        {
            string path = request.Path;
            if (path == "/istatus.htm")
            {
                return Page(StatusPage(printer));
            }
            if (path == "/itcpipv4.htm")
            {
                return Page(TcpIpPage(printer));
            }
            if (path == "/cdns.htm")
            {
                return Page(DnsPage(printer));
            }
            if (path == "/cwireless.htm")
            {
                return Page(WirelessPage(printer));
            }
            if (path == CgiFolder + "/dns_set.cgi" && !(IsIPv4(request.Query["W_DS2"]) && IsIPv4(request.Query["W_DS3"]) && IsIPv4(request.Query["W_DS4"])))
            {
                // A DNS server address that is not IPv4 is refused with the error page, answered
                // 200, so REST's text holds "Response Status: OK" as well
                return Page("<p>Operation has failed.</p><p>The DNS server address is not valid.</p>");
            }
            if (path == CgiFolder + "/tcp_setv4.cgi" || path == CgiFolder + "/dns_set.cgi" || path == CgiFolder + "/wireless_set.cgi")
            {
                // Every W_ field is stored as sent; fields not sent keep their values
                foreach (string key in request.Query.AllKeys)
                {
                    if (key != null && key.StartsWith("W_"))
                    {
                        printer.Values[key] = request.Query[key];
                    }
                }
                return Page("<p>OK</p><p>The settings have been saved. They take effect when the printer restarts.</p>");
            }
            if (path == CgiFolder + "/change_pas.cgi")
            {
                if (request.Query["W_TN1"] != printer.Password || request.Query["W_TN2"] == null || request.Query["W_TN2"] != request.Query["W_TN3"])
                {
                    return Failed("The current password is not correct or the new passwords differ.");
                }
                printer.Password = request.Query["W_TN2"];
                return Page("<p>OK</p><p>The password has been changed.</p>");
            }
            if (path == CgiFolder + "/factory_reset.cgi")
            {
                printer.FactoryReset();
                return Page("<p>OK</p><p>The settings have been reset to the factory defaults. The printer restarts.</p>");
            }
            return null;
        }

        // The status page: ReadGeneralInfo reads MAC Address, Location, Administrator Name
        string StatusPage(PrinterStandIn printer)
        {
            return "<h1>Status</h1><table>\n" +
                   Row("Printer Model", Div(printer.PrinterType)) +
                   Row("Interface", Div(printer.UIBModel)) +
                   Row("Serial Number", Div(printer.SerialNumber)) +
                   Row("Firmware Version", Div(printer.FirmwareVersion)) +
                   Row("MAC Address", Div(printer.MACAddress)) +
                   Row("IP Address", Div(Value(printer, "W_IP1"))) +
                   Row("Location", Div(Value(printer, "Location"))) +
                   Row("Administrator Name", Div(Value(printer, "AdministratorName"))) +
                   "</table>";
        }

        // The TCP/IP page: values in <td class="value"> cells after their labels
        string TcpIpPage(PrinterStandIn printer)
        {
            return "<h1>TCP/IP</h1><table>\n" +
                   ValueRow("Acquiring the IP Address", Value(printer, "W_IP8") == "1" ? "Manual" : "Auto") +
                   ValueRow("IP Address", Value(printer, "W_IP1")) +
                   ValueRow("Subnet Mask", Value(printer, "W_IP2")) +
                   ValueRow("Default Gateway", Value(printer, "W_IP3")) +
                   ValueRow("Automatic Private IP Addressing (APIPA)", Value(printer, "W_IP10") == "1" ? "Enable" : "Disable") +
                   ValueRow("Set IP Address using ARP + Ping", Value(printer, "W_IP11") == "1" ? "Enable" : "Disable") +
                   "</table>";
        }

        string DnsPage(PrinterStandIn printer)
        {
            return "<h1>DNS</h1><table>\n" +
                   Row("Acquire DNS Server Address Automatically", Select(printer, "W_DS1", AutoEnable)) +
                   Row("DNS Server Addresses (Order of Use)", Input(printer, "W_DS2") + "<br>" + Input(printer, "W_DS3") + "<br>" + Input(printer, "W_DS4")) +
                   Row("Acquire Host Name and Domain Name Automatically", Select(printer, "W_DS5", AutoEnable)) +
                   Row("Host Name", Input(printer, "W_DS9")) +
                   Row("Domain Name", Input(printer, "W_DS10")) +
                   Row("Register the Network Interface's Address to DNS Server", Select(printer, "W_DS11", EnableDisable)) +
                   "</table>";
        }

        string WirelessPage(PrinterStandIn printer)
        {
            return "<h1>Wireless</h1><table>\n" +
                   Row("Network Mode", Select(printer, "W_WL2", NetworkModes)) +
                   Row("SSID", Input(printer, "W_WL21")) +
                   Row("Channel", Select(printer, "Channel", Channels)) +
                   Row("Communication Standard", Select(printer, "W_WL1", Standards)) +
                   Row("Authentication Algorithm", Select(printer, "W_WL11", Authentications)) +
                   Row("Encryption Type", Select(printer, "W_WL4", Encryptions)) +
                   Row("Default WEP Key", Select(printer, "W_WL6", WepKeys)) +
                   Row("WEP Key1", Input(printer, "W_WL7")) +
                   Row("WEP Key2", Input(printer, "W_WL8")) +
                   Row("WEP Key3", Input(printer, "W_WL9")) +
                   Row("WEP Key4", Input(printer, "W_WL10")) +
                   Row("WPA Pre-Shared Key", Input(printer, "W_WL5")) +
                   Row("EAP Type", Select(printer, "W_WL12", EapTypes)) +
                   Row("User ID", Input(printer, "W_WL14")) +
                   Row("Password", Input(printer, "W_WL15")) +
                   Row("CA Certificate", Select(printer, "W_WL17", CaSlots)) +
                   Row("Client Certificate", Select(printer, "W_WL13", ClientSlots)) +
                   Row("Anonymous Name", Div(Value(printer, "W_WL18"))) +
                   "</table>";
        }

        // An empty or absent value (automatic DNS), or four numbers 0..255
        static bool IsIPv4(string value)
        {
            byte part;
            return string.IsNullOrEmpty(value) || (value.Split('.').Length == 4 && Array.TrueForAll(value.Split('.'), x => byte.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out part)));
        }

        protected static string Value(PrinterStandIn printer, string key)
        {
            string value;
            return printer.Values.TryGetValue(key, out value) ? value : "";
        }

        protected static string Row(string label, string content)
        {
            return "<tr><td>" + label + "</td><td>" + content + "</td></tr>\n";
        }

        // A read-only value row as the TCP/IP page has them
        static string ValueRow(string label, string text)
        {
            return "<tr><td>" + label + "</td><td class=\"value\">" + text + "</td></tr>\n";
        }

        static string Div(string text)
        {
            return "<div class=\"white-space\">" + text + "</div>";
        }

        static string Input(PrinterStandIn printer, string name)
        {
            return "<input type=\"text\" name=\"" + name + "\" value=\"" + Value(printer, name) + "\">";
        }

        static string Select(PrinterStandIn printer, string name, string[] options)
        {
            string value = Value(printer, name);
            string html = "<select name=\"" + name + "\">";
            for (int i = 0; i + 1 < options.Length; i += 2)
            {
                html += "<option " + (options[i] == value ? "SELECTED " : "") + "value=\"" + options[i] + "\">" + options[i + 1] + "</option>";
            }
            return html + "</select>";
        }

        protected static PageReply Page(string content)
        {
            return new PageReply { Body = "<html><head><title>Web Config</title></head><body>\n" + content + "\n</body></html>" };
        }

        // A refused write: not 200, so REST's "Response Status: OK" cannot read as success
        protected static PageReply Failed(string reason)
        {
            return new PageReply { Status = 400, Body = "<html><body><p>Operation has failed.</p><p>" + reason + "</p></body></html>" };
        }
    }

    public class T88VIPages : WebConfigPages
    {
        public override bool UsesDigest
        {
            get { return false; }
        }

        public override PageReply Handle(PrinterStandIn printer, PageRequest request)
        {
            switch (request.Path)
            {
                case "/CcertList_detail.htm":
                    return Page(CertificateListPage(printer));
                case "/webconfig/cert_import.cgi":
                    return ImportCertificate(printer, request);
                case "/webconfig/firmware_update.cgi":
                    Part file = ParseMultipart(request).Find(p => p.FileName != null);
                    if (file == null)
                    {
                        return Failed("No firmware file was sent.");
                    }
                    printer.FirmwareUploads.Add(file.Data);
                    return Page("<p>OK</p><p>The firmware file has been received (" + file.Data.Length + " bytes). The printer updates and restarts.</p>");
                default:
                    return base.Handle(printer, request);
            }
        }

        // W_CI2: the PKCS#12 file, W_CI3: its password. The certificate goes into the next of the
        // three client slots, stored as the ten fields the list shows after the slot status.
        PageReply ImportCertificate(PrinterStandIn printer, PageRequest request)
        {
            List<Part> parts = ParseMultipart(request);
            Part file = parts.Find(p => p.Name == "W_CI2" && p.FileName != null);
            Part password = parts.Find(p => p.Name == "W_CI3");
            if (file == null)
            {
                return Failed("No certificate file was sent.");
            }
            if (printer.Certificates.Count >= 3)
            {
                return Failed("There is no free certificate slot.");
            }
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(file.Data, password == null ? "" : Encoding.UTF8.GetString(password.Data));
            }
            catch (CryptographicException)
            {
                return Failed("The file is no PKCS#12 certificate or its password is wrong.");
            }
            string[] fields =
            {
                certificate.Subject,
                certificate.Issuer,
                "V" + certificate.Version,
                certificate.SerialNumber,
                certificate.SignatureAlgorithm.FriendlyName,
                certificate.NotBefore.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                certificate.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                certificate.PublicKey.Oid.FriendlyName,
                "",
                certificate.Thumbprint
            };
            for (int i = 0; i < fields.Length; i++)
            {
                // The list splits on commas and ends a row at ");"
                fields[i] = (fields[i] ?? "").Replace(",", "/").Replace("\"", "'");
            }
            printer.Certificates.Add(string.Join(",", fields));
            return Page("<p>OK</p><p>The certificate has been imported.</p>");
        }

        // tbrSet2(): three client slots, status (0 unused, 1 used by the wireless client
        // certificate setting, 2 empty) and ten fields; tbrSet3(): ten CA slots, status, type and
        // ten fields (always empty: only client certificates are imported).
        string CertificateListPage(PrinterStandIn printer)
        {
            string script = "<script type=\"text/javascript\">\nfunction tbrSet2()\n{\nvar ra = new Array();\n";
            for (int i = 0; i < 3; i++)
            {
                string status = i >= printer.Certificates.Count ? "2" : (Value(printer, "W_WL13") == (i + 2).ToString() ? "1" : "0");
                string fields = i < printer.Certificates.Count ? printer.Certificates[i] : ",,,,,,,,,";
                script += "ra[" + i + "] = new Array(\"" + status + "\",\"" + fields.Replace(",", "\",\"") + "\");\n";
            }
            script += "}\nfunction tbrSet3()\n{\nvar ra = new Array();\n";
            for (int i = 0; i < 10; i++)
            {
                script += "ra[" + i + "] = new Array(\"2\",\"2\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\");\n";
            }
            return script + "}\n</script>\n<h1>Certificate List</h1>";
        }

        protected class Part
        {
            public string Name = "";
            public string FileName = null;          // set for a file part
            public byte[] Data = new byte[0];
        }

        // multipart/form-data: parts between "--" + boundary lines, headers, blank line, data, CRLF
        protected static List<Part> ParseMultipart(PageRequest request)
        {
            List<Part> parts = new List<Part>();
            int at = request.ContentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0)
            {
                return parts;
            }
            string boundary = request.ContentType.Substring(at + 9).Split(';')[0].Trim().Trim('"');
            byte[] body = request.Body;
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] blankLine = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = Find(body, delimiter, 0);
            while (start > -1)
            {
                int next = Find(body, delimiter, start + delimiter.Length);
                int headers = start + delimiter.Length + 2;
                int data = Find(body, blankLine, headers);
                if (next < 0 || data < 0 || data > next)
                {
                    break;
                }
                string head = Encoding.UTF8.GetString(body, headers, data - headers);
                Part part = new Part();
                part.Name = HeaderValue(head, "name") ?? "";
                part.FileName = HeaderValue(head, "filename");
                part.Data = new byte[Math.Max(next - 2 - (data + 4), 0)];
                Array.Copy(body, data + 4, part.Data, 0, part.Data.Length);
                parts.Add(part);
                start = next;
            }
            return parts;
        }

        static string HeaderValue(string head, string key)
        {
            Match match = Regex.Match(head, ";\\s*" + key + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        static int Find(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
