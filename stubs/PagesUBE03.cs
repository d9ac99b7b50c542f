// Stand-in, not the real device: the web configuration of a UB-E03 interface board (replaces its
// .htm status/setting pages, read with Basic, and its .cgi forms, posted with Digest, as
// PrinterUB_E03 calls them). One interface: wired and wireless TCP/IP share the same settings.
using System;
using System.Collections.Generic;
using System.Web;

namespace BriviBex.Stubs
{
    /// <summary>
    /// Serves a PrinterStandIn's configuration over HTTP under the printer's lock. GET of the .htm
    /// pages renders printer.Values as HTML table rows of value cells, divs, text inputs and
    /// selects. The DNS page shows an Auto setting method as Enable and any other as Disable. POSTs
    /// to the .cgi forms store fields under TCPIP. or Wireless. keys, change the password, or
    /// factory-reset when Operation is FactoryDefault. Unmatched paths or methods give null.
    /// </summary>
    public class UBE03Pages : ModelPages
    {
        // The class posts with Digest (and reads the .htm pages with Basic).
        public override bool UsesDigest
        {
            get { return true; }
        }

        public override void SetDefaults(PrinterStandIn printer)
        {
            Dictionary<string, string> v = printer.Values;
            v["General.Administrator"] = "";
            v["General.Location"] = "";
            v["TCPIP.IPAddressSettingMethod"] = "Auto";
            v["TCPIP.APIPA"] = "Enable";
            v["TCPIP.ARPPing"] = "Enable";
            v["TCPIP.IPAddress"] = printer.IP;
            v["TCPIP.SubnetMask"] = "255.0.0.0";
            v["TCPIP.Gateway"] = "0.0.0.0";
            v["TCPIP.DNSServerSettingMethod"] = "Auto";
            v["TCPIP.DNSServerIPAddress1"] = "0.0.0.0";
            v["TCPIP.DNSServerIPAddress2"] = "0.0.0.0";
            v["TCPIP.DNSServerIPAddress3"] = "0.0.0.0";
            v["Wireless.NetworkMode"] = "Infrastructure";
            v["Wireless.SSID"] = "";
            v["Wireless.AdhocChannel"] = "11";
            v["Wireless.CommunicationStandard"] = "802.11b/g";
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
        }

        public override PageReply Handle(PrinterStandIn printer, PageRequest request)
        {
            lock (printer)
            {
                Dictionary<string, string> v = printer.Values;
                if (request.Method == "GET")
                {
                    switch (request.Path)
                    {
                        case "/istatus.htm":
                            return Page("Status",
                                Div("MAC Address", printer.MACAddress) +
                                Div("Administrator Name", v["General.Administrator"]) +
                                Div("Location", v["General.Location"]));
                        case "/itcpipv4.htm":
                            return Page("TCP/IP",
                                Row("Acquiring the IP Address", v["TCPIP.IPAddressSettingMethod"]) +
                                Row("Automatic Private IP Addressing (APIPA)", v["TCPIP.APIPA"]) +
                                Row("Set using ARP + Ping", v["TCPIP.ARPPing"]) +
                                Row("IP Address", v["TCPIP.IPAddress"]) +
                                Row("Subnet Mask", v["TCPIP.SubnetMask"]) +
                                Row("Default Gateway", v["TCPIP.Gateway"]));
                        case "/cdns.htm":
                            return Page("DNS",
                                Select("Acquire DNS Server Address Automatically", "W_DS1", v["TCPIP.DNSServerSettingMethod"] == "Auto" ? "Enable" : "Disable", "Enable", "Disable") +
                                "<tr><td>DNS Server Addresses (Order of Use)</td><td>" +
                                "<input type=\"text\" name=\"W_DS2\" value=\"" + Enc(v["TCPIP.DNSServerIPAddress1"]) + "\">" +
                                "<input type=\"text\" name=\"W_DS3\" value=\"" + Enc(v["TCPIP.DNSServerIPAddress2"]) + "\">" +
                                "<input type=\"text\" name=\"W_DS4\" value=\"" + Enc(v["TCPIP.DNSServerIPAddress3"]) + "\"></td></tr>");
                        case "/cwireless.htm":
                            return Page("Wireless LAN",
                                Select("Network Mode", "W_NM", v["Wireless.NetworkMode"], "Infrastructure", "Adhoc") +
                                Input("SSID", "W_SSID", v["Wireless.SSID"]) +
                                Select("Channel", "W_CH", v["Wireless.AdhocChannel"], "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13") +
                                Select("Communication Standard", "W_CS", v["Wireless.CommunicationStandard"], "802.11b/g", "802.11b") +
                                Select("Authentication Algorithm", "W_AU", v["Wireless.AuthenticationMethod"], "OpenSystem", "SharedKey", "WPAPSK", "WPA2PSK", "WPAWPA2Enterprise") +
                                Select("Encryption Type", "W_EN", v["Wireless.EncryptionMethod"], "None", "WEP", "TKIP", "AES") +
                                Select("Default WEP Key", "W_DK", v["Wireless.DefaultWEPKey"], "WEPKey1", "WEPKey2", "WEPKey3", "WEPKey4") +
                                Input("WEP Key1", "W_K1", v["Wireless.WEPKey1"]) +
                                Input("WEP Key2", "W_K2", v["Wireless.WEPKey2"]) +
                                Input("WEP Key3", "W_K3", v["Wireless.WEPKey3"]) +
                                Input("WEP Key4", "W_K4", v["Wireless.WEPKey4"]) +
                                Input("WPA Pre-Shared Key", "W_PSK", v["Wireless.PresharedKey"]) +
                                Select("EAP Type", "W_EAP", v["Wireless.EapMethod"], "EAPTLS", "PEAPTLS", "PEAPMSCHAPv2") +
                                Input("User ID", "W_UID", v["Wireless.EapIdentity"]) +
                                Input("Password", "W_PW", v["Wireless.PeapPassword"]) +
                                Select("CA Certificate", "W_CA", v["Wireless.EapCaCerts"], "noCLcert") +
                                Select("Client Certificate", "W_CL", v["Wireless.EapClCerts"], "noCLcert") +
                                Div("Anonymous Name", v["Wireless.EapAnonymousIdentity"]));
                    }
                    return null;
                }

                if (request.Method != "POST")
                {
                    return null;
                }
                switch (request.Path)
                {
                    case "/set_tcpip_wired.cgi":
                    case "/set_tcpip_wireless.cgi":
                        Store(printer, "TCPIP.", request);
                        return Page("TCP/IP", "<tr><td>Setting changes have been accepted.</td></tr>");
                    case "/set_general_wireless.cgi":
                        Store(printer, "Wireless.", request);
                        return Page("Wireless LAN", "<tr><td>Operation is complete.</td></tr>");
                    case "/set_password.cgi":
                        return SetPassword(printer, request);
                    case "/set_reset.cgi":
                        if (request.Form["Operation"] != "FactoryDefault")
                        {
                            return Failed("Reset", "<tr><td>Operation has failed. Unknown operation.</td></tr>");
                        }
                        printer.FactoryReset();
                        return Page("Reset", "<tr><td>Operation is complete. The board restarts with its factory settings.</td></tr>");
                }
                return null;
            }
        }

        // The class looks for "OK", which REST's "Response Status: OK" line also holds: a refusal is
        // answered 400.
        static PageReply SetPassword(PrinterStandIn printer, PageRequest request)
        {
            string refusal = ChangePassword(printer, request);
            return refusal == null ? Page("Password", "<tr><td>OK. The password has been changed.</td></tr>") : Failed("Password", "<tr><td>" + refusal + "</td></tr>");
        }

        // ---------- HTML: each row as PrinterUB_E03 scrapes it ----------

        static PageReply Page(string title, string rows)
        {
            return new PageReply { Body = "<html><head><title>" + title + "</title></head><body><table>\n" + rows + "</table></body></html>" };
        }

        // A refusal: 400, so REST's reply holds no "OK".
        static PageReply Failed(string title, string text)
        {
            PageReply reply = Page(title, text);
            reply.Status = 400;
            return reply;
        }

        // Label, then <td class="value">value</td>.
        static string Row(string label, string value)
        {
            return "<tr><td>" + label + "</td><td class=\"value\">" + Enc(value) + "</td></tr>\n";
        }

        // Label, then <div class="white-space">value</div>.
        static string Div(string label, string value)
        {
            return "<tr><td>" + label + "</td><td><div class=\"white-space\">" + Enc(value) + "</div></td></tr>\n";
        }

        // Label, then an input with value="...".
        static string Input(string label, string name, string value)
        {
            return "<tr><td>" + label + "</td><td><input type=\"text\" name=\"" + name + "\" value=\"" + Enc(value) + "\"></td></tr>\n";
        }

        // Label, then a select whose <option SELECTED> holds the value (added when not among the options).
        static string Select(string label, string name, string value, params string[] options)
        {
            string html = "<tr><td>" + label + "</td><td><select name=\"" + name + "\">";
            if (Array.IndexOf(options, value) < 0)
            {
                html += "<option SELECTED>" + Enc(value) + "</option>";
            }
            foreach (string option in options)
            {
                html += (option == value ? "<option SELECTED>" : "<option>") + Enc(option) + "</option>";
            }
            return html + "</select></td></tr>\n";
        }

        static string Enc(string value)
        {
            return HttpUtility.HtmlEncode(value ?? "");
        }
    }
}
