// Stand-in, not the real device: the web-configuration pages of a UB-E04 interface as
// src/BriviBex/PrinterUB_E04.cs calls them: the status, TCP/IP, DNS and wireless pages of
// WebConfigPages with the .cgi writes, password change and factory reset at the root (no
// /webconfig folder), and the option texts that class maps. No certificates, no firmware upload.
namespace BriviBex.Stubs
{
    public class UBE04Pages : WebConfigPages
    {
        public UBE04Pages()
        {
            CgiFolder = "";
            Standards = new string[] { "1", "802.11b/g/n", "2", "802.11b/g", "3", "802.11???", "4", "802.11a/n", "5", "802.11a", "6", "Auto" };
            NetworkModes = new string[] { "1", "Infrastructure", "2", "Ad hoc" };
            Authentications = new string[] { "1", "OpenSystem", "2", "Shared Key", "3", "Auto" };
            Encryptions = new string[] { "1", "None", "2", "WEP(64bit)", "3", "WEP(128bit)", "5", "WPA-PSK(AES)", "8", "WPA2-PSK", "9", "WPA2-Enterprise" };
        }

        public override bool UsesDigest
        {
            get { return false; }
        }
    }
}
