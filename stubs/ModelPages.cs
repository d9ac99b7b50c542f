// Stand-in, not the real device: the web-configuration pages of one printer model, as the agent's
// printer class for that model calls them. PrinterStandIn serves them over HTTPS on IP:443.
using System.Collections.Specialized;

namespace BriviBex.Stubs
{
    public class PageRequest
    {
        public string Method = "GET";                               // GET or POST
        public string Path = "/";                                   // without the query, e.g. /webconfig/info_general.cgi
        public NameValueCollection Query = new NameValueCollection(); // query string values
        public NameValueCollection Form = new NameValueCollection();  // url-encoded POST body values
        public byte[] Body = new byte[0];                           // raw request body
        public string ContentType = "";
    }

    public class PageReply
    {
        public int Status = 200;
        public string ContentType = "text/html";
        public string Body = "";
    }

    public abstract class ModelPages
    {
        /// <summary>True when the model's class calls REST with "Digest", false for "Basic".</summary>
        public abstract bool UsesDigest { get; }

        /// <summary>Fills printer.Values with the model's factory defaults.</summary>
        public abstract void SetDefaults(PrinterStandIn printer);

        /// <summary>Answers one authenticated request; null means 404.</summary>
        public abstract PageReply Handle(PrinterStandIn printer, PageRequest request);

        /// <summary>
        /// The set_password.cgi form (OldPassword, NewPassword, ReinputPassword): changes the
        /// password and returns null, else returns why not.
        /// </summary>
        protected static string ChangePassword(PrinterStandIn printer, PageRequest request)
        {
            string newPassword = request.Form["NewPassword"] ?? "";
            if (request.Form["OldPassword"] != printer.Password)
            {
                return "Operation has failed. The current password is wrong.";
            }
            if (newPassword != request.Form["ReinputPassword"])
            {
                return "Operation has failed. The new passwords differ.";
            }
            printer.Password = newPassword;
            return null;
        }

        /// <summary>Stores the posted fields that the model knows (its defaults name them).</summary>
        protected static void Store(PrinterStandIn printer, string prefix, PageRequest request)
        {
            foreach (string key in request.Form.AllKeys)
            {
                if (key != null && printer.Values.ContainsKey(prefix + key))
                {
                    printer.Values[prefix + key] = request.Form[key];
                }
            }
        }

        public static ModelPages For(string model)
        {
            switch (model)
            {
                case "TM-T88V-i": return new T88ViPages();
                case "TM-T88VI": return new T88VIPages();
                case "TM-T88VI-iHub": return new T88VIiHubPages();
                case "UB-E03": return new UBE03Pages();
                case "UB-E04": return new UBE04Pages();
                default: return null;
            }
        }
    }
}
