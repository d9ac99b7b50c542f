// Stand-in, not the real device: the web-configuration pages of a TM-T88VI-iHub as
// src/BriviBex/PrinterT88VI_iHub.cs calls them. Its class calls the same pages, .cgi writes,
// certificate import and list and firmware upload as the TM-T88VI's, so they are T88VIPages'.
namespace BriviBex.Stubs
{
    public class T88VIiHubPages : T88VIPages
    {
    }
}
