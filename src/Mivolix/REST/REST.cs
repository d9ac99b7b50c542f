/*
 * Sends HTTP requests with HttpWebRequest along two paths. Printer calls build https URLs from an
 * address and path, decrypt the passed credentials, supply them through a CredentialCache for the
 * given Basic or Digest scheme, and accept certificates as AcceptPrinterCertificate decides.
 * Server calls put a ready Authorization header on the request and send JSON. Request failures
 * become a status-prefixed or error-prefixed text, or null for DownloadFromPICS, and every log
 * line passes through the private WriteToLogFile, which tags it and picks the level.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mivolix.Encryption;

namespace Mivolix.REST
{
    /// <summary>
    /// HTTP(S) calls to the printers' web pages and to the PIC server.
    /// Printer calls return "Response Status: " + status + "\n" + body, or a text starting with "Error: ".
    /// PIC server calls return the body as sent, or a text starting with "Exception: ".
    /// </summary>
    public static class REST
    {
        public enum HTTPVerbs
        {
            GET,
            POST,
            PUT,
            DELETE
        };

        /// <summary>
        /// Printer calls always use https; there is no plain-http path.
        /// </summary>
        public const string HTTP_PREFIX = "https://";

        // Passphrases for the printer credentials stored encrypted with AESEncryption
        public const string UserNameKey = "MivolixPrinterUserNameKey";
        public const string PasswordKey = "MivolixPrinterPasswordKey";

        //----------------------------------- Printer calls ------------------------------------

        // userName and password arrive encrypted; authType is "Basic" or "Digest"
        public static string SendToPrinter(HTTPVerbs verb, string ipAndPath, string postData, string userName, string password, string authType, int timeout)
        {
            byte[] body = null;
            // Only POST and PUT carry a body; GET and DELETE send none and no Content-Type, and
            // their postData is ignored.
            if (verb == HTTPVerbs.POST || verb == HTTPVerbs.PUT)
            {
                body = Encoding.UTF8.GetBytes(postData ?? "");
            }
            return SendPrinterRequest(verb, ipAndPath, body, "application/x-www-form-urlencoded", userName, password, authType, timeout);
        }

        // One POST of a ready-made multipart/form-data body
        public static string SendToPrinterBinary(string ipAndPath, byte[] body, string boundary, string userName, string password, string authType, int timeout)
        {
            // A null body still becomes an empty POST body, because SendPrinterRequest writes a
            // body whenever it is not null; boundary has to match the delimiters already inside
            // body.
            return SendPrinterRequest(HTTPVerbs.POST, ipAndPath, body ?? new byte[0], "multipart/form-data; boundary=" + boundary, userName, password, authType, timeout);
        }

        private static string SendPrinterRequest(HTTPVerbs verb, string ipAndPath, byte[] body, string contentType, string userName, string password, string authType, int timeout)
        {
            string url = HTTP_PREFIX + ipAndPath;
            // The query string may hold passwords: log the path only
            string logUrl = url.Split('?')[0];
            try
            {
                WriteToLogFile("@" + verb.ToString() + " " + logUrl);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = verb.ToString();
                // Both are in milliseconds: Timeout bounds getting the request stream and the
                // response, ReadWriteTimeout each read or write on those streams.
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                // Per request, so the PIC server's certificate is still checked normally
                request.ServerCertificateValidationCallback = AcceptPrinterCertificate;

                NetworkCredential credential = new NetworkCredential(AESEncryption.Decrypt(userName, UserNameKey), AESEncryption.Decrypt(password, PasswordKey));
                CredentialCache credentialCache = new CredentialCache();
                credentialCache.Add(new Uri(request.RequestUri.GetLeftPart(UriPartial.Authority)), authType, credential);
                request.Credentials = credentialCache;
                request.PreAuthenticate = true;

                // Content-Type is set only when a body is written.
                if (body != null)
                {
                    request.ContentType = contentType;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // The status is the HttpStatusCode name, so a 200 gives "Response Status: OK",
                    // a newline and the page; GetResponse throws for 4xx and 5xx statuses, which
                    // land in the catch below.
                    return "Response Status: " + response.StatusCode.ToString() + "\n" + ReadBody(response);
                }
            }
            catch (WebException ex)
            {
                string message = "Error: " + ex.Message;
                // For a status error the printer's page follows the exception text after a
                // newline, e.g. for a 401; timeouts and connection failures have no response and
                // give only "Error: " with the message.
                if (ex.Response != null)
                {
                    message = message + "\n" + ReadBody(ex.Response);
                    ex.Response.Close();
                }
                // Logged as a detail line, so it reaches the log delegates only with LogVerbose,
                // while the word error still puts it at Error level in the file.
                WriteToLogFile("@" + verb.ToString() + " " + logUrl + " error: " + ex.Message);
                return message;
            }
            catch (Exception ex)
            {
                // Other failures, e.g. a malformed address rejected by WebRequest.Create, give the
                // same "Error: " form without a page.
                WriteToLogFile("@" + verb.ToString() + " " + logUrl + " error: " + ex.Message);
                return "Error: " + ex.Message;
            }
        }

        // Printers often have self-signed certificates
        private static bool AcceptPrinterCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Any policy error, such as an untrusted chain or a name mismatch, defers to
            // AllowUnsecurePrinters, read from the configuration on each call.
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }
            return BriviBex.Configuration.Instance.AllowUnsecurePrinters;
        }

        //----------------------------------- PIC server calls ------------------------------------

        // Basic with the configured agent credentials
        public static string SendToPICS_Basic(HTTPVerbs verb, string url, string json, int timeout)
        {
            BriviBex.Configuration config = BriviBex.Configuration.Instance;
            // The header is built by hand, so it goes out with the first request without waiting
            // for a 401; e.g. user a and password b give "Basic YTpi".
            string authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(config.AuthenticationUserName + ":" + config.AuthenticationPassword));
            return SendPICSRequest(verb, url, json, authorization, timeout);
        }

        public static string SendToPICServer(HTTPVerbs verb, string url, string json, string accessToken, int timeout)
        {
            // A null accessToken still gives the bare text "Bearer ".
            return SendPICSRequest(verb, url, json, "Bearer " + accessToken, timeout);
        }

        private static string SendPICSRequest(HTTPVerbs verb, string url, string json, string authorization, int timeout)
        {
            try
            {
                WriteToLogFile("@" + verb.ToString() + " " + url);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = verb.ToString();
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                request.Headers[HttpRequestHeader.Authorization] = authorization;

                if (verb == HTTPVerbs.POST || verb == HTTPVerbs.PUT)
                {
                    byte[] body = Encoding.UTF8.GetBytes(json ?? "");
                    request.ContentType = "application/json";
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // On success the body is returned as is, with no status line, unlike the
                    // printer calls.
                    return ReadBody(response);
                }
            }
            catch (WebException ex)
            {
                // An error status with a body (e.g. an error JSON) is the answer
                if (ex.Response != null)
                {
                    string body = ReadBody(ex.Response);
                    ex.Response.Close();
                    // An error answer with a body is returned without a log line; an empty body
                    // falls through, so a bare failure is reported as "Exception: " with the
                    // message.
                    if (body != "")
                    {
                        return body;
                    }
                }
                // Not a detail line, so it also reaches the log delegates.
                WriteToLogFile("Exception sending to " + url + ": " + ex.Message);
                return "Exception: " + ex.Message;
            }
            catch (Exception ex)
            {
                WriteToLogFile("Exception sending to " + url + ": " + ex.Message);
                return "Exception: " + ex.Message;
            }
        }

        // Returns the downloaded bytes or null; Basic when user is given
        public static byte[] DownloadFromPICS(string url, string user, string password, int timeout)
        {
            try
            {
                WriteToLogFile("@Downloading " + url);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                // Without a user no Authorization header is sent and password is ignored.
                if (!String.IsNullOrEmpty(user))
                {
                    request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The whole download is buffered in memory before returning; any failure, an
                    // error status included, gives null rather than partial data.
                    responseStream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                WriteToLogFile("Error downloading " + url + ": " + ex.Message);
                return null;
            }
        }

        //----------------------------------- Helpers ------------------------------------

        public static string GetMD5Hash(byte[] data)
        {
            // MD5 yields 16 bytes, turned into text by Tools.ByteArrayToStringLowerCase; null data
            // makes ComputeHash throw ArgumentNullException, which leaves this method uncaught.
            using (MD5 md5 = MD5.Create())
            {
                return Mivolix.Tools.Tools.ByteArrayToStringLowerCase(md5.ComputeHash(data));
            }
        }

        private static string ReadBody(WebResponse response)
        {
            try
            {
                // Decoded as UTF-8 whatever charset the response names; a read failure gives "",
                // which SendPICSRequest treats as no body.
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        // logging method that pre-pends a tag to message before writing to log
        private static void WriteToLogFile(string message, string type = "None")
        {
            // message must not be empty, since Substring(0, 1) throws on ""; a leading @ stays in
            // front, e.g. "@GET x" becomes "@REST: GET x", so LogFile keeps it a detail line.
            if (message.Substring(0, 1) != "@")
            {
                message = "REST: " + message;
            }
            else
            {
                message = "@REST: " + message.Substring(1);
            }
            if (type == "None")
            {
                // If the "message" contains the word "error" or "exception" then use "Error" type with logger
                if (message.IndexOf("error", StringComparison.CurrentCultureIgnoreCase) > -1 || message.IndexOf("exception", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(message, "Error");
                }
                else
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(message, "Info");
                }
            }
            else
            {
                Mivolix.Logging.LogFile.WriteToLogFile(message, type);
            }
        }
    }
}
