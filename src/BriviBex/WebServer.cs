/*
 * Serves HTTPS on two ports through one HttpListener. The PortNumberFromPrinter port needs no
 * credentials and only gets a status page or bare status codes, while the PortNumberFromPICServer
 * port needs Basic credentials that match the configuration. Start blocks its thread and posts one
 * BeginGetContext at a time, so ListenerCallback handles each request on a callback thread while
 * the loop accepts the next one. ListenerCallback dispatches by port, by method and by the
 * BASE_URL_AGENT or BASE_URL_PRINTER prefix: agent commands use the Database printer list and the
 * Configuration subscriber lists, and printer commands run under a per-PrinterID lock from the
 * static NamedMonitor.
 */
using System;
using System.Net;
using System.Text;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

using Mivolix.Tools;
using Mivolix.JSON;
using Mivolix.Logging;
using Mivolix.REST;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace BriviBex
{
    /// <summary>
    /// One instance owns one listener, but the locks are static, so every instance and every
    /// ListenerCallback thread shares the same printer locks. ListenerCallback is static and
    /// reaches the listener only through the async state, so it reads no instance field.
    /// </summary>
    public class WebServer
    {
        /// <summary>
        /// This class handles the HTTP(S) web server
        /// </summary>

        private HttpListener m_Listener;
        /// <summary>
        /// The Start loop reads this only after a wait has completed, so setting it alone does not
        /// end a wait in progress; Stop also stops the listener to complete that wait.
        /// </summary>
        private bool m_StopServer = false;

        // Locks
        private static NamedMonitor s_PrinterLock = new NamedMonitor();
        private static object thisLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public WebServer()
        {
            Configuration config = BriviBex.Configuration.Instance;

            // Any failure here, such as a prefix the listener rejects or a platform without
            // HttpListener support, is only logged. m_Listener is then left null, and Start
            // returns -1 without listening.
            try
            {
                // The "+" host in both prefixes accepts requests for any host name on that port,
                // so the two kinds of client are told apart later only by the local port number.
                m_Listener = new HttpListener();

                // Port for printer connections
                m_Listener.Prefixes.Add("https://+:" + config.PortNumberFromPrinter + "/");

                // Port for SOTI HTTPS connections
                m_Listener.Prefixes.Add("https://+:" + config.PortNumberFromPICServer + "/");
                
                // The selector runs for every incoming request before the callback does, so the
                // scheme is chosen per port: the printer port gets none and the other port gets
                // Basic.
                m_Listener.AuthenticationSchemeSelectorDelegate = new AuthenticationSchemeSelector(AuthenticationSchemeForClient);
            }
            catch (Exception e)
            {
                // The text contains "Exception", so WriteToLogFile's keyword test logs it at the
                // Error level.
                WriteToLogFile("Exception while creating the web server: " + e.Message);
                m_Listener = null;
            }
        }

        /// <summary>
        /// Picks the scheme by comparing the request's local port with PortNumberFromPrinter. Every
        /// other port gets Basic, which means the PortNumberFromPICServer port, since only the two
        /// prefixes are registered. If both configured ports had the same number, every request
        /// would get None, and ListenerCallback would take its printer branch for all of them.
        /// </summary>
        private static AuthenticationSchemes AuthenticationSchemeForClient(HttpListenerRequest request)
        {
            Configuration config = BriviBex.Configuration.Instance;
            if (request.LocalEndPoint.Port == config.PortNumberFromPrinter)
            {
                // WriteToLogFile keeps the leading "@" in front of its header, so this is logged
                // as "@Webserver: Client authentication protocol selection: None".
                WriteToLogFile("@Client authentication protocol selection: None");
                return AuthenticationSchemes.None;
            }
            else
            {
                WriteToLogFile("@Client authentication protocol selection: Basic");
                return AuthenticationSchemes.Basic;
            }
        }

        /// <summary>
        /// Start the web server in the thread that calls this method.
        /// </summary>
        public int Start()
        {
            Configuration config = BriviBex.Configuration.Instance;
            // Stays -1 when the constructor left no listener or when anything in the try throws.
            // It becomes 0 only after the loop exits through the stop flag and the listener has
            // been closed.
            int res = -1;

            if (m_Listener != null)
            {
                try
                {
                    WriteToLogFile("Starting server on thread ID " + Thread.CurrentThread.ManagedThreadId);
                    // Start registers the prefixes with the operating system. If a port is already
                    // taken or the process may not use the prefix, it throws, and the catch below
                    // ends Start with -1.
                    m_Listener.Start();
                    foreach (string prefix in m_Listener.Prefixes)
                    {
                        WriteToLogFile("Listening on port: " + prefix);
                    }

                    // Only one accept is outstanding at any time: the next BeginGetContext is
                    // posted only after the previous one has completed. Handling of that request
                    // carries on in ListenerCallback at the same time.
                    while (!m_StopServer)
                    {
                        // The listener is passed as async state because ListenerCallback is static
                        // and has no other way to reach it.
                        var result = m_Listener.BeginGetContext(new AsyncCallback(ListenerCallback), m_Listener);

                        // Returns once a request has been received or the listener has been
                        // stopped. It does not wait for ListenerCallback to finish, so requests
                        // from two clients can be processed at once.
                        result.AsyncWaitHandle.WaitOne();
                    }

                    // Closing after the loop releases the prefixes. When Stop ran first, the
                    // listener is already stopped and this only disposes it.
                    m_Listener.Close();
                    WriteToLogFile("Server stopped.");
                    res = 0;
                }
                catch (Exception e)
                {
                    // Any exception from Start or from BeginGetContext ends the server. The
                    // listener reference is dropped, so a later call to Start on this instance
                    // returns -1 at once.
                    WriteToLogFile("Exception while starting the web server: " + e.Message);
                    m_Listener = null;
                }
            }

            return res;
        }

        /// <summary>
        /// Stop the web server
        /// </summary>
        public void Stop()
        {
            WriteToLogFile("Stopping web server...");
            // The flag is set before the listener is stopped. Stopping completes the pending
            // BeginGetContext, and the woken loop must already see the flag, or it would post a
            // new accept.
            m_StopServer = true;

            // Null when construction or Start failed; in that case only the flag is set.
            if (m_Listener != null)
            {
                m_Listener.Stop();
            }
        }

        /// <summary>
        /// This is the web server callback for each request. 
        /// It must run on a separate thread so it won't block the Main in case 2 requests are sent at the same time from 2 sites
        /// </summary>
        public static void ListenerCallback(IAsyncResult result)
        {
            // Both singletons are fetched for every request. config supplies the ports,
            // credentials, URL prefixes and subscriber lists, and db supplies the stored printers.
            Configuration config = BriviBex.Configuration.Instance;
            Database db = BriviBex.Database.Instance;

            // This is the same listener object that Start passed as state to BeginGetContext.
            HttpListener listener = (HttpListener)result.AsyncState;

            // Call EndGetContext to complete the asynchronous operation. Stop() completes the
            // pending call on the stopped listener: then there is no request to answer.
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                // An aborted accept leaves before the "Thread end" log at the bottom, so only
                // requests that were received reach that line.
                return;
            }
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;

            string remoteHost = request.RemoteEndPoint.ToString();
            remoteHost = remoteHost.Substring(0, remoteHost.IndexOf(':'));

            // The branch is chosen by the local port the request arrived on. This is the same test
            // the scheme selector used, so a request in this branch was never asked for
            // credentials.
            if (request.LocalEndPoint.Port == config.PortNumberFromPrinter)
            {
                // RealNPI processing
                // Printers send Heartbeat notifications and Alert notifications 

                WriteToLogFile("Got a " + request.HttpMethod + " request from " + request.RemoteEndPoint.Address + " (on printer port), threadID = " + Thread.CurrentThread.ManagedThreadId);

                // On the printer port every method is answered with a status code and no
                // authentication: HEAD gets 200, GET gets 200 with the page or 404, and anything
                // else gets 400.
                if (request.HttpMethod == "HEAD")
                {
                    // This is to manage an alert test: 
                    //      loop until the printer head request succeeds (meaning the PICServer has 
                    //      subscribed its port to the Agent
                    //      then return a test alert to the server
                    WriteToLogFile("Sending OK.");
                    response.StatusCode = (int)HttpStatusCode.OK;
                    response.Close();
                }
                else if (request.HttpMethod == "GET")
                {
                    // Only the root gets the page. A query string is not part of AbsolutePath, so
                    // "/?x=1" also gets the page, while any other path gets 404.
                    if (string.IsNullOrEmpty(request.Url.AbsolutePath) || request.Url.AbsolutePath == "/")
                    {
                        WriteToLogFile("Sending info web page.");

                        // Get the version number
                        Version version = Assembly.GetExecutingAssembly().GetName().Version;

                        // Construct a response.
                        string responseString = "<html><body><h1>MIVOLIX PICS Agent</h1><br>\n";
                        // The page shows the executing assembly's version and DateTime.Now in
                        // local time in the current culture's default format. The pieces are
                        // joined before string.Format is called, so it receives no arguments.
                        responseString += string.Format("Version: " + version.ToString() + "<br><br>\n");
                        responseString += string.Format("Current Time: " + DateTime.Now.ToString() + "<br><br>\n");
                        responseString += string.Format("</body>\n");
                        responseString += string.Format("</html>\n");

                        // ContentLength64 must equal the number of bytes written, so it is taken
                        // from the UTF-8 byte array and not from the string's character count.
                        byte[] buf = System.Text.Encoding.UTF8.GetBytes(responseString);
                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.ContentLength64 = buf.Length;
                        System.IO.Stream output = response.OutputStream;

                        output.Write(buf, 0, buf.Length);

                        // You must close the output stream.
                        output.Close();
                        // Closing the response after its stream sends it and ends this request;
                        // nothing is written to this response afterwards.
                        response.Close();
                    }
                    else
                    {
                        // Any GET path other than the root, such as "/favicon.ico", gets 404 with
                        // no body on this port.
                        WriteToLogFile("Responding 404 (Not Found) to request");
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        response.Close();
                    }
                }
                else if (request.HttpMethod == "POST")
                {
                    // POST requests on the printer port are not processed: 400 as other methods
                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                    // Gets 400 with no body; the POST body is never read on this port.
                    response.Close();
                    response = null;
                }
                else
                {
                    // not handling other methods - return 400: bad request
                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                    response.Close();
                    response = null;
                }
            }
            else if (request.LocalEndPoint.Port == config.PortNumberFromPICServer)
            {
                // This log uses RemoteEndPoint.Address, so the client's port is not included.
                WriteToLogFile("Got a " + request.HttpMethod + " request from " + request.RemoteEndPoint.Address + " (on PICS port), threadID = " + Thread.CurrentThread.ManagedThreadId);
                // Stays "" unless a branch fills it. Several write blocks below send a body only
                // when it is not empty.
                string responseString = "";

                // Only allow authentified request
                if (context.User != null)
                {
                    // With Basic selected, HttpListener only parses the credentials from the
                    // Authorization header and does not check them, so the comparison below is the
                    // only check. The cast holds because Basic is the only scheme this port is
                    // given.
                    HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;
                    // Both values are compared with ordinal, case-sensitive string equality. A
                    // wrong user name and a wrong password both get the same 401 with no body.
                    if (identity.Name != config.AuthenticationUserName || identity.Password != config.AuthenticationPassword)
                    {
                        WriteToLogFile("Authentication failed. Unauthorized.");
                        response.StatusCode = (int)HttpStatusCode.Unauthorized;
                        response.Close();
                        response = null;
                        // Returns before the "Thread end" log at the bottom.
                        return;
                    }
                }
                else
                {
                    // if no user is passed, the request is rejected
                    WriteToLogFile("No authentication. Unauthorized.");
                    // A request without credentials ends with the same 401 as one with wrong
                    // credentials.
                    response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    response.Close();
                    response = null;
                    return;
                }
                WriteToLogFile("Authentication ok.");

                // After authentication the methods split into HEAD, GET, PUT and POST; any other
                // method gets 400 at the end.
                if (request.HttpMethod == "HEAD")
                {
                    // This is to manage an alert test: 
                    //      loop until the printer head request succeeds (meaning the SOTI Server has subscribed its port 
                    //      to the Agent - then return a test alert to the server. 
                    WriteToLogFile("Sending OK.");
                    response.StatusCode = (int)HttpStatusCode.OK;
                    response.Close();
                    response = null;
                }
                else if (request.HttpMethod == "GET")
                {

                    // The same status page as on the printer port, built and sent the same way,
                    // but only after authentication.
                    if (string.IsNullOrEmpty(request.Url.AbsolutePath) || request.Url.AbsolutePath == "/")
                    {
                        WriteToLogFile("Sending info web page.");

                        // Get the version number
                        Version version = Assembly.GetExecutingAssembly().GetName().Version;

                        // Construct a response.
                        responseString = "<html><body><h1>MIVOLIX PICS Agent</h1><br>\n";
                        responseString += string.Format("Version: " + version.ToString() + "<br><br>\n");
                        responseString += string.Format("Current Time: " + DateTime.Now.ToString() + "<br><br>\n");
                        responseString += string.Format("</body>\n");
                        responseString += string.Format("</html>\n");

                        byte[] buf = System.Text.Encoding.UTF8.GetBytes(responseString);
                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.ContentLength64 = buf.Length;
                        System.IO.Stream output = response.OutputStream;

                        output.Write(buf, 0, buf.Length);

                        // You must close the output stream.
                        output.Close();

                        response.Close();
                        response = null;
                    } 
                    else
                    {
                        // The favicon path is answered 404 here, before the prefix tests are
                        // reached.
                        if (request.Url.AbsolutePath == "/favicon.ico")
                        {
                            WriteToLogFile("Responding 404 (Not Found) to favicon request");
                            response.StatusCode = (int)HttpStatusCode.NotFound;
                            response.Close();
                        }
                        else if (request.Url.AbsolutePath.StartsWith(config.BASE_URL_AGENT))
                        {
                            // Do Agent commands

                            // remaining part of string after /Agent
                            string path = request.RawUrl.Substring(config.BASE_URL_AGENT.Length);
                            // Only one leading slash is removed, so "//logfiles" leaves
                            // "/logfiles", and no command matches it.
                            if (path.StartsWith("/"))
                                path = path.Substring(1);

                            // Commands are matched by exact, case-sensitive comparison.
                            if (path == "logfiles")
                            {
                                WriteToLogFile("Received agent GET command: logfiles. Sending the last lines of the log file.");

                                // Reads the whole log text and passes it to Tools.GetLastNLines
                                // with 100 as the count. The result is sent as plain UTF-8 text,
                                // not as JSON.
                                byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(Tools.GetLastNLines(LogFile.ReadLogFile(), 100));
                                response.StatusCode = (int)HttpStatusCode.OK;
                                response.ContentLength64 = buf1.Length;
                                response.OutputStream.Write(buf1, 0, buf1.Length);
                                response.OutputStream.Close();
                                response.Close();
                                response = null;
                            }
                            else if (path == "AllStoredPrinters")
                            {
                                // Get Stored Printers command

                                WriteToLogFile("Received agent GET command: AllStoredPrinters. Sending list with "
                                    + db.Printers.Count + " printers.");

                                // Waits up to 10000 ms for Database.s_DatabaseLock, the same lock
                                // the RegisterAllPrinters handler below holds while it walks
                                // db.Printers. If the lock is not obtained in time, the block is
                                // skipped, responseString stays "", and the reply below is a 200
                                // with an empty body.
                                if (System.Threading.Monitor.TryEnter(Database.s_DatabaseLock, 10000))
                                {
                                    try
                                    {
                                        // Builds {"AllStoredPrinters":[...]} with one object per
                                        // stored printer. ExtendedModelID joins the fixed prefix
                                        // in the code, PrinterModel, "_", UIBModel, "@@" and
                                        // API_VERSION, so PrinterModel "X1", UIBModel "U2" and
                                        // API_VERSION "3" end it with "X1_U2@@3". MACAddress comes
                                        // from MACAddressWired, and PICAgentID is the same in
                                        // every entry.
                                        var jsonobj = new JObject(new JProperty("AllStoredPrinters", new JArray(from prn in db.Printers
                                                                                                                select new JObject(
                                                                                                                    new JProperty("PICAgentID", config.PICAgentID),
                                                                                                                    new JProperty("ExtendedModelID", "Mivolix@@" + prn.GeneralInfo.PrinterModel + "_" + prn.GeneralInfo.UIBModel + "@@" + config.API_VERSION),
                                                                                                                    new JProperty("PrinterID", prn.GeneralInfo.PrinterID),
                                                                                                                    new JProperty("SerialNumber", prn.GeneralInfo.SerialNumber),
                                                                                                                    new JProperty("FriendlyName", prn.GeneralInfo.FriendlyName),
                                                                                                                    new JProperty("PrinterModel", prn.GeneralInfo.PrinterModel),
                                                                                                                    new JProperty("UIBModel", prn.GeneralInfo.UIBModel),
                                                                                                                    new JProperty("MACAddress", prn.GeneralInfo.MACAddressWired),
                                                                                                                    new JProperty("IPAddress", prn.GeneralInfo.IPAddress)
                                                                                                                ))));
                                        responseString = jsonobj.ToString();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Rethrown only after the finally below has released the
                                        // lock; nothing else in this callback catches it.
                                        throw ex;
                                    }
                                    finally
                                    {
                                        // Exit runs only on the path where TryEnter succeeded,
                                        // because the whole try sits inside that if.
                                        System.Threading.Monitor.Exit(Database.s_DatabaseLock);
                                    }
                                }

                                WriteToLogFile("Sending response to PICServer: " + responseString);

                                // convert response to byte array
                                byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                response.StatusCode = (int)HttpStatusCode.OK;
                                response.ContentLength64 = buf1.Length;
                                System.IO.Stream output2 = response.OutputStream;

                                output2.Write(buf1, 0, buf1.Length);

                                // You must close the output stream.
                                output2.Close();

                                response.Close();
                                response = null;
                            }
                            else
                            {
                                // Any other agent command gets 404 with no body.
                                WriteToLogFile("Responding 404 (Not Found) to unrecognized agent request");
                                response.StatusCode = (int)HttpStatusCode.NotFound;
                                response.Close();
                            }
                        }
                        else if (request.Url.AbsolutePath.StartsWith(config.BASE_URL_PRINTER))
                        {
                            // Do printer commands
                            string path;

                            // remaining part of string after /Printer
                            path = request.RawUrl.Substring(config.BASE_URL_PRINTER.Length);
                            // As in the agent branch, a single leading slash is removed before the
                            // path is split.
                            if (path.StartsWith("/"))
                                path = path.Substring(1);

                            // The path is split on its first two slashes. "SN123/Status/extra"
                            // gives serial "SN123" and command "Status", and "extra" is dropped;
                            // "SN123/Status" gives command "Status" up to the end; "SN123" gives
                            // an empty command.
                            string printerSerialNumber = "";
                            string command = "";

                            // split printer Serial Number and command
                            int pos0 = path.IndexOf("/");
                            if (pos0 > -1)
                            {
                                // both serialNumber and command are given in the request
                                printerSerialNumber = path.Substring(0, pos0);
                                int pos1 = path.IndexOf("/", pos0 + 1);
                                if (pos1 > -1)
                                {
                                    // The length is pos1 - (pos0 + 1). For "SN123/Status/extra",
                                    // pos0 is 5 and pos1 is 12, so 6 characters are taken from
                                    // index 6, giving "Status".
                                    command = path.Substring(pos0 + 1, pos1 - (pos0 + 1));
                                }
                                else
                                {
                                    command = path.Substring(pos0 + 1, path.Length - (pos0 + 1));
                                }
                            }
                            else
                            {
                                // only the printerSerialNumber is given in the request
                                printerSerialNumber = path;
                            }

                            // search printer in database
                            Printer printer = Database.Instance.GetPrinter(printerSerialNumber);
                            // The printer is looked up by the serial number from the path. If no
                            // printer is found, the PrinterUnknown error below is sent with status
                            // 200.
                            if (printer != null)
                            {
                                // The lock is named by the PrinterID, not the serial number, so
                                // GET, PUT and POST requests for one printer share one lock. Exit
                                // must receive the object that TryEnter took, which relies on the
                                // indexer returning the same object for the same name.
                                string printerID = printer.GeneralInfo.PrinterID;
                                // We read the printer and respond right away. The next calls will not work until we are 
                                // done reading the printer to avoid pile ups.
                                // Note: each printer has its own lock, so reading different printers can be done in parallel
                                if (System.Threading.Monitor.TryEnter(s_PrinterLock[printerID]))
                                {
                                    try
                                    {
                                        // When the path holds only a serial number, the command
                                        // passed here is "".
                                        responseString = printer.ProcessGETCommand(command);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A command that throws still gets status 200; the failure
                                        // appears only in the JSON body.
                                        response.StatusCode = (int)HttpStatusCode.OK;
                                        responseString = JSONTools.CreateErrorMessage("OtherError", "GET command threw exception: " + ex.Message);
                                    }
                                    finally
                                    {
                                        System.Threading.Monitor.Exit(s_PrinterLock[printerID]);
                                    }

                                }
                                else
                                {
                                    responseString = JSONTools.CreateErrorMessage("PrinterBusy", "The printer with serial number " 
                                        + printerSerialNumber + " is busy executing a previous command.");
                                }
                            }
                            else
                            {
                                // printer not in database
                                responseString = JSONTools.CreateErrorMessage("PrinterUnknown", "The printer with serial number "
                                    + printerSerialNumber + " is not in the database.");
                            }
                            // A result counts as an error when "Error" appears in its first 10
                            // characters, or anywhere when it has at most 10 characters. "Error:
                            // timed out" starts with "Error: tim", so it is treated as an error; a
                            // JSON body that mentions "Error" only further in is sent unchanged.
                            if ((responseString.Length > 10 && responseString.Substring(0, 10).Contains("Error"))
                                || (responseString.Length <= 10 && responseString.Contains("Error")))
                            {
                                // This is a total ugly hack - Returning "PrinterNotReachable" for now only if the string has "time" and "out", otherwise, other error
                                if (responseString.Contains("time") && responseString.Contains("out") || responseString == "Error: no response from printer")
                                {
                                    // Because && binds tighter than ||, the test above reads as
                                    // (contains "time" and "out") or (equals "Error: no response
                                    // from printer"). So "Error: timed out" becomes
                                    // PrinterNotReachable, while "Error: bad value" goes to the
                                    // else and is wrapped as OtherError with the raw text as its
                                    // message.
                                    responseString = JSONTools.CreateErrorMessage("PrinterNotReachable", "The printer with serial number "
                                        + printerSerialNumber + " is not reachable on the network (timeout).");
                                }
                                else
                                {
                                    responseString = JSONTools.CreateErrorMessage("OtherError", responseString);
                                }
                            }
                            else
                            {
                                // no error, there could be constraints or not from the printer 
                                // responseString is already properly formatted
                            }

                            // An empty result sends no body. The response still closes below with
                            // its status, which is 200 by default.
                            if (responseString != "")
                            {

                                WriteToLogFile("Sending response to PICServer: " + responseString);

                                // convert response to byte array
                                response.StatusCode = (int)HttpStatusCode.OK;
                                byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                response.ContentLength64 = buf1.Length;
                                System.IO.Stream output2 = response.OutputStream;

                                output2.Write(buf1, 0, buf1.Length);

                                // You must close the output stream.
                                output2.Close();
                            }

                            response.Close();
                            response = null;
                        }
                        else
                        {
                            // Any other path on this port gets 404 with no body.
                            WriteToLogFile("Responding 404 (Not Found) to unrecognized request");
                            response.StatusCode = (int)HttpStatusCode.NotFound;
                            response.Close();
                        }
                    }
                } // END GET
                else if (request.HttpMethod == "PUT")
                {
                    // The whole body, however many network reads it takes.
                    var inBody = new System.IO.StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    // The full PUT body is logged as received, with no filtering.
                    WriteToLogFile("Body:");
                    WriteToLogFile(inBody);

                    // This is PUT command
                    response.StatusCode = (int)HttpStatusCode.OK;

                    // PUT bodies at the agent prefix replace or extend the stored printer list; at
                    // the printer prefix they go to one printer's ProcessPUTCommand.
                    if (request.Url.AbsolutePath.StartsWith(config.BASE_URL_AGENT))
                    {
                        MivolixJSONPrinterList printerList = null;
                        try
                        {
                            // A body that is not valid JSON leaves printerList null. JSON that
                            // parses but has neither SetPrinters nor AddPrinters still gives a
                            // non-null list, which gets only the pending reply below.
                            printerList = JsonConvert.DeserializeObject<MivolixJSONPrinterList>(inBody);
                        }
                        catch (JsonException)
                        {
                            // not valid JSON: answered below as a body that was not recognized
                        }
                        if (printerList != null)
                        {
                            // The client gets the pending success reply before any printer is
                            // contacted. The outcome is reported later only through Completion
                            // events, and response is null from here on.
                            if (response != null)
                            {
                                response.StatusCode = (int)HttpStatusCode.OK;

                                responseString = JSONTools.CreateSuccessMessage(false, "PUT request to agent is pending...");

                                WriteToLogFile("Sending response to PICServer: " + responseString);

                                // convert response to byte array
                                byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                response.ContentLength64 = buf1.Length;
                                System.IO.Stream output2 = response.OutputStream;

                                output2.Write(buf1, 0, buf1.Length);

                                // You must close the output stream.
                                output2.Close();

                                response.Close();
                                response = null;
                            }

                            // SetPrinters command
                            if (printerList.SetPrinters != null)
                            {
                                // The order is: processing is stopped and given 200 ms, the
                                // database is emptied, the list is rebuilt, the Completion events
                                // are sent, and only then does ReadPrintersFromDB run on the new
                                // list.
                                NonIntelligentPrinterProcessing.Instance.Stop();
                                System.Threading.Thread.Sleep(200);

                                // This is a full replacement: a stored printer missing from
                                // SetPrinters is gone afterwards, and so is one that cannot be
                                // created or ends up without a serial number.
                                db.DeleteAllPrinters();

                                foreach (MivolixJSONPrinter printer in printerList.SetPrinters)
                                {
                                    // Each entry is built from the request's IPAddress, PrinterID,
                                    // PrinterModel and UIBModel. A null result is logged in the
                                    // else and the entry is skipped.
                                    Printer prn = Printer.CreateNewPrinter(printer.IPAddress, printer.PrinterID, null, printer.PrinterModel, printer.UIBModel);
                                    if (prn != null)
                                    {
                                        // read printer general info from printer - for missing info
                                        prn.ReadGeneralInfo();

                                        // The serial number the printer reports takes precedence;
                                        // the request's value is used only when ReadGeneralInfo
                                        // left it empty.
                                        if (prn.GeneralInfo.SerialNumber == "")
                                        {
                                            // A null SerialNumber in the request also passes this
                                            // test and is copied, and the later != "" check then
                                            // lets that printer be added.
                                            if (printer.SerialNumber != "")
                                            {
                                                prn.GeneralInfo.SerialNumber = printer.SerialNumber;
                                            }
                                            else
                                            {
                                                // When both values are empty, the printer is only
                                                // logged here; the serial check before AddPrinter is
                                                // what keeps it out of the database.
                                                WriteToLogFile("Serial number for PrinterID=" + printer.PrinterID 
                                                    + " was not specified and could not obtained. Ignoring this printer.", "Error");
                                            }
                                        }

                                        // FriendlyName can be null right now...
                                        if (printer.FriendlyName != "")
                                        {
                                            // A FriendlyName in the request overrides the
                                            // printer's own name. A null name also passes the test
                                            // and is later replaced by the PrinterID.
                                            prn.GeneralInfo.FriendlyName = printer.FriendlyName;
                                        }

                                        if (prn.GeneralInfo.SerialNumber != "")
                                        {
                                            // make sure PrinterID is there - used for REST URL to the printer
                                            if (prn.GeneralInfo.PrinterID == null || prn.GeneralInfo.PrinterID == "")
                                            {
                                                // For example, PrinterModel "X1" and SerialNumber
                                                // "AB12" give PrinterID "X1_AB12"; that ID also
                                                // names the printer's lock in s_PrinterLock.
                                                prn.GeneralInfo.PrinterID = prn.GeneralInfo.PrinterModel + "_" + prn.GeneralInfo.SerialNumber;
                                            }

                                            // make sure FriendlyName is initialized with PrinterID if null - used for output display
                                            if (prn.GeneralInfo.FriendlyName == null || prn.GeneralInfo.FriendlyName == "")
                                            {
                                                // Runs after the PrinterID fallback, so an empty or
                                                // null name ends up as the PrinterID.
                                                prn.GeneralInfo.FriendlyName = prn.GeneralInfo.PrinterID;
                                            }

                                            db.AddPrinter(prn);
                                        }
                                    }
                                    else
                                    {
                                        WriteToLogFile("AddPrinter: this printer is not reachable or the printer type is not supported. IP Address=" 
                                            + printer.IPAddress + ", PrinterModel=" + printer.PrinterModel + ". Discarding this printer.", "Error");
                                    }

                                }

                                // Send Complete event to Completion subscribers
                                string eventId = config.GetNextEventID();

                                // The lock is taken without waiting. If another thread holds the
                                // Completion subscriber lock, no SetPrintersComplete event is sent
                                // for this run.
                                if (System.Threading.Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                                {

                                    foreach (EventSubscriber evsub in config.CompletionEventSubscribers)
                                    {
                                        // Subscribers whose SubscriptionURL is empty are skipped.
                                        if (evsub.SubscriptionURL != "")
                                        {
                                            // Each subscriber gets its own message carrying its
                                            // own SubscriberUUID. The serial number and model
                                            // fields are passed empty here.
                                            string msg = JSONTools.CreateCompletionMessageSOTI(eventId, evsub.SubscriberUUID, config.PICAgentID,
                                                                                            "", "", "SetPrintersComplete", "Info",
                                                                                            "The Set Printers command has completed");

                                            // Each POST carries the subscriber's own AccessToken
                                            // and 60000 as the last argument. The sends run one
                                            // after another while the subscriber lock is held.
                                            REST.SendToPICServer(REST.HTTPVerbs.POST, evsub.SubscriptionURL, msg, evsub.AccessToken, 60000);
                                        }
                                    }

                                    System.Threading.Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                                }


                                // Finally Read the printers to get initial printer counters
                                // This is necessary if the configuration command retrieved the printers much later
                                NonIntelligentPrinterProcessing.Instance.ReadPrintersFromDB();

                            }
                            else if (printerList.AddPrinters != null)
                            {
                                // separate case just for testing
                                foreach (MivolixJSONPrinter printer in printerList.AddPrinters)
                                {
                                    // AddPrinters keeps the existing printers and skips any whose
                                    // request serial number is already stored. Processing is not
                                    // stopped first, and UIBModel is passed as "".
                                    if (!db.IsPrinterInDatabase_SerialNo(printer.SerialNumber))
                                    {
                                        Printer prn = Printer.CreateNewPrinter(printer.IPAddress, printer.PrinterID, null, printer.PrinterModel, "");
                                        if (prn != null)
                                        {
                                            // read printer general info from printer - for missing info
                                            prn.ReadGeneralInfo();

                                            if (prn.GeneralInfo.SerialNumber == "")
                                            {
                                                if (printer.SerialNumber != "")
                                                {
                                                    prn.GeneralInfo.SerialNumber = printer.SerialNumber;
                                                } else
                                                {
                                                    WriteToLogFile("Serial number for PrinterID=" + printer.PrinterID 
                                                        + " was not specified and could not obtained. Ignoring this printer.", "Error");
                                                }
                                            }

                                            // FriendlyName can be null right now...
                                            if (prn.GeneralInfo.FriendlyName == "")
                                            {
                                                // Only an empty name is replaced, and with the
                                                // PrinterID as it stands at this point; the
                                                // request's FriendlyName is never used in this
                                                // branch.
                                                prn.GeneralInfo.FriendlyName = prn.GeneralInfo.PrinterID;
                                            }

                                            if (prn.GeneralInfo.SerialNumber != "")
                                            {
                                                // make sure PrinterID is there - used for REST URL to the printer
                                                if (prn.GeneralInfo.PrinterID == null || prn.GeneralInfo.PrinterID == "")
                                                {
                                                    // Same fallback as for SetPrinters: PrinterModel
                                                    // "X1" and serial "AB12" give "X1_AB12".
                                                    prn.GeneralInfo.PrinterID = prn.GeneralInfo.PrinterModel + "_" + prn.GeneralInfo.SerialNumber;
                                                }

                                                // make sure FriendlyName is initialized with PrinterID if null - used for output display
                                                if (prn.GeneralInfo.FriendlyName == null || prn.GeneralInfo.FriendlyName == "")
                                                {
                                                    prn.GeneralInfo.FriendlyName = prn.GeneralInfo.PrinterID;
                                                }

                                                // ReadPrintersFromDB runs after each printer that is
                                                // added and once more after the loop, so adding
                                                // three printers gives four calls.
                                                db.AddPrinter(prn);

                                                // Finally Read the printers to get initial printer counters
                                                // This is necessary if the configuration command retrieved the printers much later
                                                NonIntelligentPrinterProcessing.Instance.ReadPrintersFromDB();
                                            }

                                        }
                                        else
                                        {
                                            WriteToLogFile("AddPrinter: this printer is not reachable or the printer type is not supported. IP Address=" 
                                                + printer.IPAddress + ", PrinterModel=" + printer.PrinterModel + ". Discarding this printer.", "Error");
                                        }
                                    }
                                }
                                
                                // Send Complete event to Completion subscribers
                                string eventId = config.GetNextEventID();

                                // As with SetPrinters, the AddPrintersComplete event is sent even
                                // when every entry was skipped.
                                if (System.Threading.Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                                {
                                    foreach (EventSubscriber evsub in config.CompletionEventSubscribers)
                                    {
                                        if (evsub.SubscriptionURL != "")
                                        {
                                            string msg = JSONTools.CreateCompletionMessageSOTI(eventId, evsub.SubscriberUUID, config.PICAgentID,
                                                                                            "", "", "AddPrintersComplete", "Info",
                                                                                            "The Add Printers command has completed");

                                            REST.SendToPICServer(REST.HTTPVerbs.POST, evsub.SubscriptionURL, msg, evsub.AccessToken, 60000);
                                        }
                                    }

                                    System.Threading.Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                                }

                                NonIntelligentPrinterProcessing.Instance.ReadPrintersFromDB();
                            }
                        }
                        else
                        {
                            // can't parse the JSON of the message body
                            if (response != null)
                            {
                                // Overrides the 200 set at the start of the PUT branch, so a body
                                // that does not parse gets 400 with an OtherError message.
                                response.StatusCode = (int)HttpStatusCode.BadRequest;

                                responseString = JSONTools.CreateErrorMessage("OtherError", "PUT request: message body was not recognized.");

                                WriteToLogFile("Sending response to PICServer: "+responseString);

                                // convert response to byte array
                                byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                response.ContentLength64 = buf1.Length;
                                System.IO.Stream output2 = response.OutputStream;

                                output2.Write(buf1, 0, buf1.Length);

                                // You must close the output stream.
                                output2.Close();

                                response.Close();
                                response = null;
                            }
                        }
                    }
                    else if (request.Url.AbsolutePath.StartsWith(config.BASE_URL_PRINTER))
                    {
                        // Do printer commands

                        // remaining part of string after /Printer
                        string path = request.RawUrl.Substring(config.BASE_URL_PRINTER.Length);
                        // The whole remainder is the serial number, so "SN123/x" is looked up as
                        // "SN123/x" and gets PrinterUnknown.
                        if (path.StartsWith("/"))
                            path = path.Substring(1);

                        // An empty serial number is answered with 400 (else below).
                        if (path != "")
                        {
                            // search printer in database
                            string printerSerialNumber = path;
                            Printer printer = Database.Instance.GetPrinter(printerSerialNumber);
                            if (printer != null)
                            {
                                string printerID = printer.GeneralInfo.PrinterID;
                                // A printer whose status already reports no response gets
                                // PrinterNotReachable without its lock being taken or the body
                                // being parsed.
                                if (!(printer.PrinterStatus.IsNoResponse()))
                                {

                                    // We process the command and respond right away. 
                                    // Note: each printer has its own lock, so executing write commands to different printers can be done in parallel
                                    if (System.Threading.Monitor.TryEnter(s_PrinterLock[printerID]))
                                    {
                                        // Parsing happens inside the try while the lock is held,
                                        // so malformed JSON becomes an OtherError result, and the
                                        // finally still releases the lock.
                                        try
                                        {
                                            MivolixJSONPICSPutRequest putRequest = JsonConvert.DeserializeObject<MivolixJSONPICSPutRequest>(inBody);
                                            if (putRequest != null)
                                            {
                                                // The pending reply is sent while the lock is still
                                                // held. The lock stays held through
                                                // ProcessPUTCommand, so any other request for this
                                                // printer during that time gets PrinterBusy.
                                                if (response != null)
                                                {
                                                    response.StatusCode = (int)HttpStatusCode.OK;

                                                    responseString = JSONTools.CreateSuccessMessage(false, "PUT request to printer is pending...");

                                                    WriteToLogFile("Sending response to PICServer: " + responseString);

                                                    // convert response to byte array
                                                    byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                                    response.ContentLength64 = buf1.Length;
                                                    System.IO.Stream output2 = response.OutputStream;

                                                    output2.Write(buf1, 0, buf1.Length);

                                                    // You must close the output stream.
                                                    output2.Close();

                                                    response.Close();
                                                    response = null;
                                                }

                                                // The result no longer reaches the client, whose
                                                // response is already closed; a non-empty result
                                                // goes only to the Completion subscribers.
                                                responseString = printer.ProcessPUTCommand(putRequest);

                                                // An empty result sends no event.
                                                if (responseString != "")
                                                {
                                                    // Send event to Completion subscribers
                                                    string eventId = config.GetNextEventID();

                                                    // The lock is taken without waiting; if it is busy,
                                                    // this result is reported to no one.
                                                    if (System.Threading.Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                                                    {
                                                        foreach (EventSubscriber evsub in config.CompletionEventSubscribers)
                                                        {
                                                            if (evsub.SubscriptionURL != "")
                                                            {
                                                                // The event carries the serial number and
                                                                // PrinterModel_UIBModel, with level "Error" and the
                                                                // result text as the message, whatever that text
                                                                // contains.
                                                                string msg = JSONTools.CreateCompletionMessageSOTI(eventId, evsub.SubscriberUUID, config.PICAgentID,
                                                                                                printer.GeneralInfo.SerialNumber, 
                                                                                                printer.GeneralInfo.PrinterModel+"_"+printer.GeneralInfo.UIBModel,
                                                                                                "PUTValuesComplete", "Error", responseString);

                                                                REST.SendToPICServer(REST.HTTPVerbs.POST, evsub.SubscriptionURL, msg, evsub.AccessToken, 60000);
                                                            }
                                                        }

                                                        System.Threading.Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                                                    }
                                                }

                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // If parsing failed, response is still open, and this
                                            // error goes out below with status 200. If
                                            // ProcessPUTCommand threw after the pending reply,
                                            // response is null and the error is not sent.
                                            responseString = JSONTools.CreateErrorMessage("OtherError", "Mal-formed JSON or other error: "+ex.Message);
                                        }
                                        finally
                                        {
                                            System.Threading.Monitor.Exit(s_PrinterLock[printerID]);
                                        }

                                    }
                                    else
                                    {
                                        responseString = JSONTools.CreateErrorMessage("PrinterBusy", "The printer with serial number "
                                            + printerSerialNumber + " is busy executing a previously sent command.");
                                    }
                                }
                                else
                                {
                                    // printer not responding
                                    responseString = JSONTools.CreateErrorMessage("PrinterNotReachable", "The printer with serial number "
                                        + printerSerialNumber + " is not reachable on the network (timeout).");
                                }
                            }
                            else
                            {
                                // printer not in database
                                responseString = JSONTools.CreateErrorMessage("PrinterUnknown", "The printer with serial number "
                                    + printerSerialNumber + " is not in the database.");
                            }

                            // Skipped whenever the pending reply has already gone out, so only
                            // early outcomes are written here: unknown, unreachable, busy or
                            // unparsable.
                            if (response != null)
                            {
                                if (response != null && responseString != "")
                                {
                                    WriteToLogFile("Sending response to PICServer: " + responseString);

                                    // convert response to byte array
                                    response.StatusCode = (int)HttpStatusCode.OK;
                                    byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                    response.ContentLength64 = buf1.Length;
                                    System.IO.Stream output2 = response.OutputStream;

                                    output2.Write(buf1, 0, buf1.Length);

                                    // You must close the output stream.
                                    output2.Close();
                                }

                                response.Close();
                                response = null;
                            }

                        }
                        else
                        {
                            // no serial number: 400
                            response.StatusCode = (int)HttpStatusCode.BadRequest;
                            response.Close();
                            response = null;
                        }
                    }
                    else
                    {
                        // we don't handle other commands for now
                        if (response != null)
                        {
                            // A PUT to any other path gets 400 with no body.
                            WriteToLogFile("Sending response to PICServer: 400 - Bad Request");
                            response.StatusCode = (int)HttpStatusCode.BadRequest;
                            response.Close();
                            response = null;
                        }
                    }

                } // end PUT
                else if (request.HttpMethod == "POST")
                {
                    // POST Request

                    // The whole body, however many network reads it takes.
                    var inBody = new System.IO.StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    WriteToLogFile("Body:");
                    // subscription bodies carry access tokens - keep them out of the log
                    WriteToLogFile(inBody.Contains("AccessToken") ? "(body withheld: contains credentials)" : inBody);

                    // This is POST command
                    response.StatusCode = (int)HttpStatusCode.OK;

                    if (request.Url.AbsolutePath.StartsWith(config.BASE_URL_AGENT))
                    {

                        ///////////// AGENT COMMANDS ////////////
                        MivolixJSONPICSCommand agentCommand = null;
                        try
                        {
                            // Invalid JSON leaves agentCommand null and falls through to the 400
                            // at the end.
                            agentCommand = JsonConvert.DeserializeObject<MivolixJSONPICSCommand>(inBody);
                        }
                        catch (JsonException)
                        {
                            // not valid JSON: answered below with a 400
                        }
                        // The command properties below are tested one after another, not as
                        // alternatives, in this order: RegisterAllPrinters, DiscoverPrinters,
                        // Subscribe, then UnSubscribe.
                        if (agentCommand != null)
                        {
                            // RegisterAllPrinters is acknowledged first; registration then runs on
                            // this thread after the response has been closed.
                            if (agentCommand.RegisterAllPrinters != null)
                            {
                                if (response != null)
                                {
                                    response.StatusCode = (int)HttpStatusCode.OK;

                                    responseString = JSONTools.CreateSuccessMessage(true, "RegisterAllPrinters command accepted.");
                                    WriteToLogFile("Sending response to PICServer: " + responseString);

                                    // convert response to byte array
                                    byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                    response.ContentLength64 = buf1.Length;
                                    System.IO.Stream output2 = response.OutputStream;

                                    output2.Write(buf1, 0, buf1.Length);

                                    // You must close the output stream.
                                    output2.Close();

                                    response.Close();
                                    response = null;
                                }

                                // The count is read before the database lock is taken.
                                WriteToLogFile("Received re-register request: sending registration for all " + db.Printers.Count + " printers in the database...");

                                // send registration for all printers already in the database (retrieved with NPA)
                                PICServer picServer = PICServer.Instance;

                                // Waits up to 10000 ms for the database lock. If it is not
                                // obtained, no printer is registered, although the client has
                                // already been told the command was accepted.
                                if (System.Threading.Monitor.TryEnter(Database.s_DatabaseLock, 10000))
                                {
                                    try
                                    {
                                        foreach (Printer printer in db.Printers)
                                        {
                                            picServer.RegisterPrinter(printer);
                                            // The 50 ms pause is taken while the database lock is
                                            // held, so with 40 printers the lock is held for at
                                            // least 2 seconds plus the time of the registration
                                            // calls.
                                            System.Threading.Thread.Sleep(50);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Rethrown after the finally has released the database
                                        // lock.
                                        throw ex;
                                    }
                                    finally
                                    {
                                        System.Threading.Monitor.Exit(Database.s_DatabaseLock);
                                    }
                                }
                            }
                            if (agentCommand.DiscoverPrinters != null)
                            {
                                if (response != null)
                                {
                                    response.StatusCode = (int)HttpStatusCode.OK;

                                    responseString = JSONTools.CreateSuccessMessage(true, "DiscoverPrinters command accepted.");
                                    WriteToLogFile("Sending response to PICServer: " + responseString);

                                    // convert response to byte array
                                    byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                    response.ContentLength64 = buf1.Length;
                                    System.IO.Stream output2 = response.OutputStream;

                                    output2.Write(buf1, 0, buf1.Length);

                                    // You must close the output stream.
                                    output2.Close();

                                    response.Close();
                                    response = null;
                                }

                                WriteToLogFile("Received DiscoverPrinters request: Discovering printers...");

                                NonIntelligentPrinterProcessing npiprocessor = NonIntelligentPrinterProcessing.Instance;
                                // The Action string is passed to DiscoverPrinters as given.
                                // Discovery runs on this thread after the reply has been sent.
                                string action = agentCommand.DiscoverPrinters.Action;
                                npiprocessor.DiscoverPrinters(action);
                            }
                            // Subscribe ends with 200 and the SubscriberUUID in a success message,
                            // or with 400 for an empty URL, an empty token or an unknown event
                            // type.
                            if (agentCommand.Subscribe != null)
                            {
                                // Subscription command
                                response.StatusCode = (int)HttpStatusCode.OK;

                                // Both values must be non-empty; the event type is checked only
                                // after that.
                                if (agentCommand.Subscribe.CallbackURL != "" && agentCommand.Subscribe.AccessToken != "")
                                {
                                    if (agentCommand.Subscribe.EventType == "Heartbeat")
                                    {
                                        // The lock is taken without waiting. If the Heartbeat list
                                        // is locked elsewhere, nothing is added, and the reply is
                                        // a 200 with an empty body.
                                        if (System.Threading.Monitor.TryEnter(Configuration.s_HeartbeatEventSubscribersLock))
                                        {
                                            bool found = false;

                                            // Subscribers are matched by CallbackURL. Subscribing
                                            // again with the same URL only replaces the
                                            // AccessToken and returns the existing UUID, so this
                                            // handler never adds the same URL twice.
                                            foreach (EventSubscriber evsub in config.HeartbeatEventSubscribers)
                                            {
                                                if (evsub.SubscriptionURL == agentCommand.Subscribe.CallbackURL)
                                                {
                                                    evsub.AccessToken = agentCommand.Subscribe.AccessToken;
                                                    responseString = JSONTools.CreateSuccessMessage(true, evsub.SubscriberUUID);
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (!found)
                                            {
                                                // A new subscriber's UUID comes from the
                                                // EventSubscriber object and is returned in the
                                                // success message.
                                                EventSubscriber evsub = new EventSubscriber(agentCommand.Subscribe.CallbackURL, agentCommand.Subscribe.AccessToken);
                                                config.HeartbeatEventSubscribers.Add(evsub);
                                                responseString = JSONTools.CreateSuccessMessage(true, evsub.SubscriberUUID);
                                            }

                                            System.Threading.Monitor.Exit(Configuration.s_HeartbeatEventSubscribersLock);
                                        }
                                    }
                                    else if (agentCommand.Subscribe.EventType == "Alert")
                                    {
                                        // Works like the Heartbeat case, except that both a
                                        // renewed and a new Alert subscription also schedule
                                        // SendAllAlerts for that subscriber.
                                        if (System.Threading.Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                                        {
                                            bool found = false;
                                            foreach (EventSubscriber evsub in config.AlertEventSubscribers)
                                            {
                                                if (evsub.SubscriptionURL == agentCommand.Subscribe.CallbackURL)
                                                {
                                                    evsub.AccessToken = agentCommand.Subscribe.AccessToken;
                                                    responseString = JSONTools.CreateSuccessMessage(true, evsub.SubscriberUUID);
                                                    found = true;

                                                    // Start the Alert check task for this subscriber 
                                                    Task.Delay(7000).ContinueWith(t => NonIntelligentPrinterProcessing.Instance.SendAllAlerts(evsub));

                                                    // The Task.Delay continuation runs on the thread
                                                    // pool 7000 ms later, so this callback does not wait
                                                    // for it. The lambda captures this iteration's
                                                    // evsub.
                                                    break;
                                                }
                                            }
                                            if (!found)
                                            {
                                                EventSubscriber evsub = new EventSubscriber(agentCommand.Subscribe.CallbackURL, agentCommand.Subscribe.AccessToken);
                                                config.AlertEventSubscribers.Add(evsub);
                                                responseString = JSONTools.CreateSuccessMessage(true, evsub.SubscriberUUID);

                                                // The subscriber subscribes to the Alert port => the printer should send all Alerts (see specs)
                                                Task.Delay(7000).ContinueWith(t => NonIntelligentPrinterProcessing.Instance.SendAllAlerts(evsub));
                                            }

                                            System.Threading.Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                                        }
                                    }
                                    else if (agentCommand.Subscribe.EventType == "Completion")
                                    {
                                        // Completion subscribers are kept the same way as
                                        // Heartbeat ones; they receive the SetPrintersComplete,
                                        // AddPrintersComplete and PUTValuesComplete events sent
                                        // elsewhere in this method.
                                        if (System.Threading.Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                                        {
                                            bool found = false;
                                            foreach (EventSubscriber evsub in config.CompletionEventSubscribers)
                                            {
                                                if (evsub.SubscriptionURL == agentCommand.Subscribe.CallbackURL)
                                                {
                                                    evsub.AccessToken = agentCommand.Subscribe.AccessToken;
                                                    responseString = JSONTools.CreateSuccessMessage(true, evsub.SubscriberUUID);
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (!found)
                                            {
                                                EventSubscriber evsub = new EventSubscriber(agentCommand.Subscribe.CallbackURL, agentCommand.Subscribe.AccessToken);
                                                config.CompletionEventSubscribers.Add(evsub);
                                                responseString = JSONTools.CreateSuccessMessage(true, evsub.SubscriberUUID);
                                            }

                                            System.Threading.Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                                        }
                                    }
                                    else
                                    {
                                        // An unknown event type gets 400 with
                                        // ParameterValueInvalid.
                                        response.StatusCode = (int)HttpStatusCode.BadRequest;
                                        responseString = JSONTools.CreateErrorMessage("ParameterValueInvalid", "The specified event type is not valid.");
                                    }
                                }
                                else
                                {
                                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                                    responseString = JSONTools.CreateErrorMessage("ParameterValueInvalid", "The Callback URL or Access Token is not valid.");
                                }

                                WriteToLogFile("Sending response to PICServer: " + responseString);

                                // convert response to byte array
                                byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                response.ContentLength64 = buf1.Length;
                                System.IO.Stream output2 = response.OutputStream;

                                output2.Write(buf1, 0, buf1.Length);

                                // You must close the output stream.
                                output2.Close();

                                response.Close();
                                response = null;
                            }

                        }

                        // UnSubscribe is tested apart from the block above. When it is absent, the
                        // else below answers if response is still open.
                        if (agentCommand != null && agentCommand.UnSubscribe != null)
                        {
                            // Unsubscription command
                            response.StatusCode = (int)HttpStatusCode.OK;

                            // Subscribers are removed by SubscriberUUID, not by URL.
                            if (agentCommand.UnSubscribe.SubscriberUUID != "")
                            {
                                if (agentCommand.UnSubscribe.EventType == "Heartbeat")
                                {
                                    // The list is walked before the lock is taken, and the lock
                                    // covers only the removal. break leaves the loop right after
                                    // Remove, since a List enumerator throws on its next step once
                                    // the list has changed.
                                    foreach (EventSubscriber evsub in config.HeartbeatEventSubscribers)
                                    {
                                        if (evsub.SubscriberUUID == agentCommand.UnSubscribe.SubscriberUUID)
                                        {
                                            // If the lock is busy, the match stays and the loop
                                            // goes on. With no removal, responseString stays "",
                                            // and the reply is a 200 with an empty body, the same
                                            // as for an unknown UUID.
                                            if (System.Threading.Monitor.TryEnter(Configuration.s_HeartbeatEventSubscribersLock))
                                            {
                                                config.HeartbeatEventSubscribers.Remove(evsub);
                                                responseString = JSONTools.CreateSuccessMessage(true, evsub.SubscriberUUID + ": successfully unsubscribed from Heartbeat events.");
                                                System.Threading.Monitor.Exit(Configuration.s_HeartbeatEventSubscribersLock);
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (agentCommand.UnSubscribe.EventType == "Alert")
                                {
                                    // Same pattern as for Heartbeat, applied to the Alert list and
                                    // its lock.
                                    foreach (EventSubscriber evsub in config.AlertEventSubscribers)
                                    {
                                        if (evsub.SubscriberUUID == agentCommand.UnSubscribe.SubscriberUUID)
                                        {
                                            if (System.Threading.Monitor.TryEnter(Configuration.s_AlertEventSubscribersLock))
                                            {
                                                config.AlertEventSubscribers.Remove(evsub);
                                                responseString = JSONTools.CreateSuccessMessage(true, evsub.SubscriberUUID + ": successfully unsubscribed from Alert events.");
                                                System.Threading.Monitor.Exit(Configuration.s_AlertEventSubscribersLock);
                                                break;
                                            }
                                        }
                                    }

                                }
                                else if (agentCommand.UnSubscribe.EventType == "Completion")
                                {
                                    // Same pattern again, applied to the Completion list and its
                                    // lock.
                                    foreach (EventSubscriber evsub in config.CompletionEventSubscribers)
                                    {
                                        if (evsub.SubscriberUUID == agentCommand.UnSubscribe.SubscriberUUID)
                                        {
                                            if (System.Threading.Monitor.TryEnter(Configuration.s_CompletionEventSubscribersLock))
                                            {
                                                config.CompletionEventSubscribers.Remove(evsub);
                                                responseString = JSONTools.CreateSuccessMessage(true, evsub.SubscriberUUID + ": successfully unsubscribed from Completion events.");
                                                System.Threading.Monitor.Exit(Configuration.s_CompletionEventSubscribersLock);
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                                    responseString = JSONTools.CreateErrorMessage("ParameterValueInvalid", "The specified event type is not valid.");
                                }
                            }
                            else
                            {
                                // An empty SubscriberUUID gets 400 with ParameterValueInvalid.
                                response.StatusCode = (int)HttpStatusCode.BadRequest;
                                responseString = JSONTools.CreateErrorMessage("ParameterValueInvalid", "The SubscriberUUID is not valid.");
                            }

                            WriteToLogFile("Sending response to PICServer: " + responseString);

                            // convert response to byte array
                            byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                            response.ContentLength64 = buf1.Length;
                            System.IO.Stream output2 = response.OutputStream;

                            output2.Write(buf1, 0, buf1.Length);

                            // You must close the output stream.
                            output2.Close();

                            response.Close();
                            response = null;
                        }
                        else
                        {
                            if (response != null)
                            {
                                response.StatusCode = (int)HttpStatusCode.BadRequest;
                                responseString = JSONTools.CreateErrorMessage("ParameterInvalid", "POST request has emtpy or invalid payload.");
                                WriteToLogFile("Sending response to PICServer: " + responseString);

                                byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                response.ContentLength64 = buf1.Length;
                                System.IO.Stream output2 = response.OutputStream;

                                output2.Write(buf1, 0, buf1.Length);

                                // You must close the output stream.
                                output2.Close();

                                response.Close();
                                response = null;
                            }
                        }
                    }
                    else if (request.Url.AbsolutePath.StartsWith(config.BASE_URL_PRINTER))
                    {
                        ///////////// PRINTER COMMANDS ////////////

                        // remaining part of string after /Printer
                        string path = request.RawUrl.Substring(config.BASE_URL_PRINTER.Length);
                        if (path.StartsWith("/"))
                            path = path.Substring(1);

                        // only the printerSerialNumber is given in the request - Command must be in the command body
                        if (path != "")
                        {
                            // search printer in database
                            string printerSerialNumber = path;
                            // As for PUT, the whole remainder is the serial number; the command
                            // itself comes from the JSON body.
                            Printer printer = Database.Instance.GetPrinter(printerSerialNumber);

                            if (printer != null)
                            {

                                string printerID = printer.GeneralInfo.PrinterID;

                                // An unreachable printer is answered before its lock is taken or
                                // the body is parsed.
                                if (!printer.PrinterStatus.IsNoResponse())
                                {

                                    // We process the command and respond right away. 
                                    // Note: each printer has its own lock, so executing write commands  to different printers can be done in parallel
                                    if (System.Threading.Monitor.TryEnter(s_PrinterLock[printerID]))
                                    {
                                        try
                                        {
                                            // Malformed JSON throws here, inside the try, and
                                            // becomes the generic OtherError below, with the lock
                                            // released by the finally.
                                            MivolixJSONPICSCommand printerCommand = JsonConvert.DeserializeObject<MivolixJSONPICSCommand>(inBody);
                                            if (printerCommand != null)
                                            {
                                                // SoftReset, FactoryReset and a FirmwareUpdate
                                                // upload get an immediate "in progress" reply. Every
                                                // other command, including a Certificate upload,
                                                // waits for ProcessPOSTCommand and gets its result.
                                                if (printerCommand.SoftReset != null)
                                                {
                                                    if (response != null)
                                                    {
                                                        response.StatusCode = (int)HttpStatusCode.OK;

                                                        responseString = JSONTools.CreateSuccessMessage(false, "Resetting printer in progress...");
                                                        WriteToLogFile("Sending response to PICServer: " + responseString);

                                                        // convert response to byte array
                                                        byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                                        response.ContentLength64 = buf1.Length;
                                                        System.IO.Stream output2 = response.OutputStream;

                                                        output2.Write(buf1, 0, buf1.Length);

                                                        // You must close the output stream.
                                                        output2.Close();

                                                        response.Close();
                                                        response = null;
                                                    }
                                                }
                                                else if (printerCommand.FactoryReset != null)
                                                {
                                                    if (response != null)
                                                    {
                                                        response.StatusCode = (int)HttpStatusCode.OK;

                                                        responseString = JSONTools.CreateSuccessMessage(false, "Factory-resetting printer in progress...");
                                                        WriteToLogFile("Sending response to PICServer: " + responseString);

                                                        // convert response to byte array
                                                        byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                                        response.ContentLength64 = buf1.Length;
                                                        System.IO.Stream output2 = response.OutputStream;

                                                        output2.Write(buf1, 0, buf1.Length);

                                                        // You must close the output stream.
                                                        output2.Close();

                                                        response.Close();
                                                        response = null;
                                                    }
                                                }
                                                else if (printerCommand.UploadData != null && printerCommand.UploadData.DataType == "FirmwareUpdate")
                                                {
                                                    if (response != null)
                                                    {
                                                        response.StatusCode = (int)HttpStatusCode.OK;

                                                        responseString = JSONTools.CreateSuccessMessage(false, "Updating printer firmware in progress...");
                                                        WriteToLogFile("Sending response to PICServer: " + responseString);

                                                        // convert response to byte array
                                                        byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                                        response.ContentLength64 = buf1.Length;
                                                        System.IO.Stream output2 = response.OutputStream;

                                                        output2.Write(buf1, 0, buf1.Length);

                                                        // You must close the output stream.
                                                        output2.Close();

                                                        response.Close();
                                                        response = null;
                                                    }
                                                }

                                                // Runs under the printer lock for every command,
                                                // after any early reply. For the commands that
                                                // already replied, the result is computed but cannot
                                                // reach the client.
                                                responseString = printer.ProcessPOSTCommand(printerCommand);

                                                // additional processing - real response code
                                                if (printerCommand.UploadData != null && printerCommand.UploadData.DataType == "Certificate")
                                                {
                                                    // The response is still open here, because
                                                    // Certificate uploads get no early reply.
                                                    if (response != null)
                                                    {
                                                        response.StatusCode = (int)HttpStatusCode.OK;
                                                        if (responseString.Contains("Error"))
                                                        {
                                                            responseString = JSONTools.CreateErrorMessage("OtherError", "Certificate upload failed: " + responseString);
                                                        }
                                                        else if (responseString.Contains("failed"))
                                                        {
                                                            string pageText = Tools.ExtractTextWithoutLinksFromHTML(responseString);
                                                            responseString = JSONTools.CreateErrorMessage("OtherError", "Certificate upload failed: " + pageText);
                                                        }
                                                        else
                                                        {
                                                            responseString = JSONTools.CreateSuccessMessage(true, "Certificate loaded to the printer successfully.");
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // For other commands, "Error" anywhere in the result
                                                    // wraps it as OtherError; otherwise the printer's
                                                    // text is sent unchanged.
                                                    if (responseString.Contains("Error"))
                                                    {
                                                        responseString = JSONTools.CreateErrorMessage("OtherError", "Error during processing: " + responseString);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // A body that parses to null gives CommandUnknown,
                                                // with the raw body as its message.
                                                responseString = JSONTools.CreateErrorMessage("CommandUnknown", inBody);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // Logged, as a reset or firmware command has already been acknowledged.
                                            WriteToLogFile("POST command threw exception: " + ex.Message);
                                            // The exception text goes only into the log above, not
                                            // into the reply.
                                            responseString = JSONTools.CreateErrorMessage("OtherError", "Mal-formed JSON or other error.");
                                        }
                                        finally
                                        {
                                            System.Threading.Monitor.Exit(s_PrinterLock[printerID]);
                                        }

                                    }
                                    else
                                    {
                                        responseString = JSONTools.CreateErrorMessage("PrinterBusy", "The printer with serial number "
                                            + printerSerialNumber + " is busy executing a previously sent command.");
                                    }
                                }
                                else
                                {
                                    // printer not responding
                                    responseString = JSONTools.CreateErrorMessage("PrinterNotReachable", "The printer with serial number "
                                        + printerSerialNumber + " is not reachable on the network (timeout).");
                                }
                            }
                            else
                            {
                                // printer not in database
                                responseString = JSONTools.CreateErrorMessage("PrinterUnknown", "The printer with serial number "
                                    + printerSerialNumber + " is not in the database.");
                            }

                            // As in PUT, skipped when an early reply was sent, so only early
                            // outcomes and results of commands without an early reply are written
                            // here.
                            if (response != null)
                            {
                                if (response != null && responseString != "")
                                {
                                    WriteToLogFile("Sending response to PICServer: " + responseString);

                                    // convert response to byte array
                                    response.StatusCode = (int)HttpStatusCode.OK;
                                    byte[] buf1 = System.Text.Encoding.UTF8.GetBytes(responseString);
                                    response.ContentLength64 = buf1.Length;
                                    System.IO.Stream output2 = response.OutputStream;

                                    output2.Write(buf1, 0, buf1.Length);

                                    // You must close the output stream.
                                    output2.Close();
                                }

                                response.Close();
                                response = null;
                            }
                        }
                        else
                        {
                            // no serial number: 400
                            response.StatusCode = (int)HttpStatusCode.BadRequest;
                            response.Close();
                            response = null;
                        }
                    }
                    else
                    {
                        if (response != null)
                        {
                            // A POST to any other path gets 400 with no body.
                            response.StatusCode = (int)HttpStatusCode.BadRequest;
                            response.Close();
                            response = null;
                        }
                    }
                } // end POST
                else
                {
                    // any other HTTP methods
                    if (response != null)
                    {
                        // Methods other than HEAD, GET, PUT and POST get 400 after authentication.
                        response.StatusCode = (int)HttpStatusCode.BadRequest;
                        response.Close();
                        response = null;
                    }
                }

            } // end PICServer request processing

            // Logged with type "Info" explicitly, so no keyword test runs. Early returns, such as
            // a 401 or an aborted accept, never reach this line.
            WriteToLogFile("Thread end -----", "Info");
        }


        /// <summary>
        /// Adds the "Webserver: " header to each line and, when no type is given, chooses Error or
        /// Info from the text. For example, "Sending response to PICServer: " followed by an
        /// OtherError message contains "error" and is logged as Error, while "Authentication ok."
        /// is logged as Info.
        /// </summary>
        private static void WriteToLogFile(string message, string type = "None")
        {
            string newMessage;

            // A leading "@" marks JSON output, and the marker is kept in front of the header. An
            // empty message (an empty request body) is logged as it is.
            if (!message.StartsWith("@"))
            {
                // only add header if it is a text file (not JSON)
                newMessage = "Webserver: " + message;
            }
            else
            {
                // get rid of the header
                newMessage = "@Webserver: " + message.Substring(1);
            }

            // The keyword test reads the original message, not the one with the header. It matches
            // "error" or "exception" in any case, including inside longer words.
            if (type == "None")
            {
                // retro-compatibility: change type to default types (Info or Error) if it contains the word error
                if (message.IndexOf("error", StringComparison.CurrentCultureIgnoreCase) > -1 || message.IndexOf("exception", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    LogFile.WriteToLogFile(newMessage, "Error");
                }
                else
                {
                    LogFile.WriteToLogFile(newMessage, "Info");
                }
            }
            else
            {
                // An explicit type, such as "Error" or "Info", is passed through without the
                // keyword test.
                LogFile.WriteToLogFile(newMessage, type);
            }
        }
    }
}
