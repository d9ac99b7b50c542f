/*
 * Runs a firmware update of a TM_T88V printer over its HTTP update endpoint, sending the data
 * sections prepared by an RCXFile. The constructor checks the RCX data and installs a process-wide
 * certificate callback. UpdateFirmware then checks the printer's status and posts the 11 sections
 * in order through SendDataSection. After each section except the last it sends an empty POST, and
 * if that fails it polls the status until the printer answers. Every request goes through
 * SendToPrinterFWUpdate, which returns text instead of throwing, and callers decide success by
 * finding "Response Status: OK" and XML attributes in it. m_LastError is shared between these
 * methods and is exposed by GetLastError; UpdateFirmware blocks its thread through fixed sleeps of
 * up to four minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Diagnostics;

namespace Mivolix.FirmwareUpdate
{
    public class FirmwareUpdateT88V_i
    {
        /// <summary>
        /// SendToPrinterFWUpdate maps each value to the HTTP method name; only POST and PUT write a
        /// request body.
        /// </summary>
        public enum HTTPVerbs
        {
            GET,
            POST,
            PUT,
            DELETE
        };

        /// <summary>
        /// Must be non-null with GeneralInfo set for the whole life of the object: logging reads
        /// its PrinterID, and every request reads its IP address, active connection and MAC
        /// addresses.
        /// </summary>
        private BriviBex.Printer m_Printer = null;
        /// <summary>
        /// Replaced by a new request on every SendToPrinterFWUpdate call, so it only refers to the
        /// most recent request.
        /// </summary>
        private HttpWebRequest m_HttpWebRequest;
        private RCXFile m_RCXFile = null;
        /// <summary>
        /// Set only by the constructor; UpdateFirmware returns -1 at once while it is false.
        /// </summary>
        private bool m_DataValid = false;
        /// <summary>
        /// Overwritten by the most recent failure and not cleared by later successful steps, so
        /// after a success it can still hold an older message.
        /// </summary>
        private string m_LastError = "";

        // Firmware Update Constants
        private string m_RequestPath = "/firmware-update/firmware-update/";
        /// <summary>
        /// Appended to the printer's address to form the Referer header; an empty value suppresses
        /// that header.
        /// </summary>
        private string m_ReferrerPath = "/firmware-update";
        /// <summary>
        /// Digest credentials used for every update request, registered per request URI in
        /// SendToPrinterFWUpdate.
        /// </summary>
        private string m_UserName = "client";
        private string m_Password = "<password>";


        /// <summary>
        /// The object is valid only when rcxFile is non-null and its PrinterModel is TM_T88V.
        /// GetRCXFileSectionCount returns the fixed count of 11, so the section check passes for
        /// any non-null file. printer must be non-null here, because logging already reads its
        /// PrinterID.
        /// </summary>
        public FirmwareUpdateT88V_i(string fileName, RCXFile rcxFile, BriviBex.Printer printer)
        {
            m_Printer = printer;
            m_RCXFile = rcxFile;
            if (rcxFile != null && m_RCXFile.GetRCXFileSectionCount() >= 11)
            {
                m_DataValid = true;
                m_LastError = "";
                WriteToLogFile("RCX file successfully loaded");
            }
            else
            {
                m_DataValid = false;
                // LoadRCXFileFromMemory sets its last error only when parsing throws, so after an
                // early rejection such as a bad signature this suffix is empty.
                m_LastError = "Error loading RCX file:\n" + (m_RCXFile != null ? m_RCXFile.GetLastError() : "");
                WriteToLogFile(m_LastError);
            }
            // Runs after the load check, so a wrong model overrides both the valid state and the
            // message even for a well-formed file.
            if(m_RCXFile != null && m_RCXFile.PrinterModel != RCXFile.PrinterModels.TM_T88V)
            {
                m_DataValid = false;
                m_LastError = "Error loading RCX file: wrong printer type";
                WriteToLogFile(m_LastError);
            }

            // ServicePointManager is static, so this callback applies to every HTTPS connection in
            // the process and replaces any earlier one. Certificates without policy errors are
            // accepted. Otherwise the connection is accepted only when the request's host equals
            // the host built from the printer address. The callback captures the printer
            // parameter, not m_Printer, so CleanUp does not change its result.
            ServicePointManager.ServerCertificateValidationCallback = delegate(Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
            {
                if (errors == SslPolicyErrors.None)
                {
                    return (true);
                }
                HttpWebRequest request = obj as HttpWebRequest;
                return (request != null && printer != null && printer.GeneralInfo != null &&
                        String.Equals(request.RequestUri.Host, new Uri(Mivolix.REST.REST.HTTP_PREFIX + printer.GeneralInfo.IPAddress).Host, StringComparison.OrdinalIgnoreCase));
            };

            //Performance for WebRequest requests
            ServicePointManager.Expect100Continue = false;

        }

        /// <summary>
        /// Drops the references to the printer and the RCX data and forces a collection; the
        /// RCXFile itself is not cleaned here. Afterwards any logging or request dereferences the
        /// null printer, so the instance must not be used again.
        /// </summary>
        public void CleanUp()
        {
            m_Printer = null;
            m_RCXFile = null;
            GC.Collect();
        }

        public bool IsDataValid()
        {
            return m_DataValid;
        }

        public string GetLastError()
        {
            return m_LastError;
        }

        //returns 0 if update is sucessful; -1 when s.th. is wrong, -2 if update already in progress on a different thread
        public Int32 UpdateFirmware()
        {
            // 1-based section number. SendDataSection reads array index FWSectionID - 1, so the
            // valid values run from 1 to 11.
            Int32 FWSectionID;
            bool ready = false;
            // Holds the result of the most recent SendDataSection call and is returned when the
            // loop ends, so the outcome reflects only the last section attempt.
            Int32 retVal = -1;
            if (!m_DataValid)
            {
                m_LastError = "RCX data is not avalid.";
                WriteToLogFile(m_LastError);
                return -1;
            }
            
            WriteToLogFile("Update process started...");
            // A status probe comes before any data. An unreachable printer gives -1 and a printer
            // already in SelfUpdating gives -2, both before any section is sent.
            FWStatus currentStatus = SendStatusRequest();
            WriteToLogFile("@Printer Status: " + currentStatus.Status + " " + currentStatus.AdditionalData);

            if(!currentStatus.ResponseSuccess)
            {
                m_LastError = "Printer is not reachable. Aborting firmware update.";
                WriteToLogFile(m_LastError);
                return -1;
            }
            else if(currentStatus.Status == "SelfUpdating")
            {
                m_LastError = "Printer is already getting updated from a different thread. Aborting this one.";
                WriteToLogFile(m_LastError);
                return -2;
            }
            
            //First section ID=1 (index=0)
            FWSectionID = 1;

            // Allows three consecutive retries of a section after the printer answered with a
            // status other than Broken; every successful section resets it to 3. Failed status
            // requests and Broken answers do not decrement it.
            Int32 recoveryCounter = 3;
            // Ends when FWSectionID passes the last section (reaches 12 with 11 sections) or when
            // the three retries are used up.
            while (!ready && FWSectionID < (m_RCXFile.GetRCXFileSectionCount()+1) && recoveryCounter > 0)
            {
                retVal = SendDataSection(FWSectionID);

                // Incremented before the result is checked, so the tests below see the next
                // section's number: 2 and 6 mean that sections 1 and 5 have just succeeded.
                FWSectionID++;
                if (retVal == 0)
                {
                    recoveryCounter = 3;
                    if (FWSectionID == 2 || FWSectionID == 6)
                    {
                        WriteToLogFile("@Waiting for printer to reboot...");
                        // 240000 ms is four minutes; every other successful section waits 3000 ms.
                        System.Threading.Thread.Sleep(240000);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(3000);
                    }
                }
                else
                {
                    // After a failure the printer's status picks the next section. Broken resumes
                    // at the progress the printer reports. Any other answered status retries the
                    // same section and uses up one retry. No answer at all also retries the same
                    // section, without touching recoveryCounter.
                    currentStatus = SendStatusRequest();
                    if (currentStatus.ResponseSuccess)
                    {
                        if (currentStatus.Status == "Broken")
                        {
                            // Get miniprgram update progress status
                            WriteToLogFile("@AdditionalData = '" + currentStatus.AdditionalData + "'");
                            // Example: progress="4" sets FWSectionID to 4, so section 4 (array
                            // index 3) is sent next. An empty or non-numeric value leaves the
                            // number already incremented, so the loop moves on to the following
                            // section.
                            String progressString = Mivolix.Tools.Tools.GetSubString(currentStatus.AdditionalData, "update", "progress=\"", "\"");
                            WriteToLogFile("@ProgressString = '" + progressString + "'");

                            if (!String.IsNullOrEmpty(progressString))
                            {
                                Int32 progressValue = -1;
                                if (Int32.TryParse(progressString, out progressValue))
                                {
                                    FWSectionID = progressValue;
                                }
                            }
                        }
                        else
                        {
                            // Undoes the increment so the same section is resent. m_LastError
                            // still holds the SendDataSection failure text here, because
                            // SendStatusRequest writes only to the FWStatus it returns.
                            FWSectionID--;
                            recoveryCounter--;
                            WriteToLogFile("@Error: " + m_LastError);
                            WriteToLogFile("@Retrying data section " + FWSectionID.ToString() + "...");
                        }
                    }
                    else
                    {
                        //Communication error
                        if (FWSectionID > 1)
                        {
                            // Undoes the increment to resend the same section after the status
                            // request got no valid answer.
                            FWSectionID--;
                            WriteToLogFile("@Error, retrying data section " + FWSectionID.ToString() + "...");
                        }
                    }
                }
                    
                // Skipped after the last section, so no empty POST follows the final upload. It is
                // sent after every other attempt, whether that attempt succeeded or not.
                if (FWSectionID < (m_RCXFile.GetRCXFileSectionCount()+1))
                {
                    // A failed empty POST starts status polling; a successful one leads straight
                    // to the next section.
                    if (SendEmptyPost() != 0)
                    {
                        int timeoutCount = 300; // Essentially no timeout but allow user to break through GUI rather than by force-closing the app
                        // Polls up to 300 times with 2000 ms pauses, which is 600 s of sleeping
                        // plus each request's own 10 s timeout, and stops at the first answer with
                        // ResponseSuccess set.
                        while (timeoutCount > 0)
                        {
                            currentStatus = SendStatusRequest();
                            if (currentStatus.ResponseSuccess)
                            {
                                if (currentStatus.Status != "Idle")
                                {
                                    // SelfUpdating needs no action. Broken resumes at the reported
                                    // progress, as in the failure branch above. Any other status
                                    // other than Idle only logs the last error.
                                    if (currentStatus.Status == "SelfUpdating")
                                    {
                                        // OK
                                    }
                                    else if (currentStatus.Status == "Broken")
                                    {
                                        // Get miniprgram update progress status
                                        String progressString = Mivolix.Tools.Tools.GetSubString(currentStatus.AdditionalData, "update", "progress=\"", "\"");
                                        if (!String.IsNullOrEmpty(progressString))
                                        {
                                            Int32 progressValue = 0;
                                            if (Int32.TryParse(progressString, out progressValue))
                                            {
                                                FWSectionID = progressValue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        WriteToLogFile("@" + m_LastError);
                                    }

                                }
                                break; // Valid response received, whether or not printer has begun update
                            }
                            // Invalid response received, retry until timeout elapses
                            timeoutCount--;
                            System.Threading.Thread.Sleep(2000);
                        }
                        // The count reaches 0 only when all 300 polls failed; a valid answer
                        // breaks out while the count is still positive.
                        if (timeoutCount == 0)
                        {
                            WriteToLogFile("Fatal error: No connection to printer. Aborting.");
                            return -1;
                        }
                    }
                }
            }
            // 0 when the last section attempt succeeded, and -1 when the loop ended after three
            // used-up retries or after a failed attempt.
            return retVal;
        }

    
        /// <summary>
        /// Posts with an empty body and an empty boundary, so no Content-Type is set, and waits at
        /// most 4000 ms. Returns 0 only when the reply carries the "Response Status: OK" marker;
        /// otherwise it stores the response text in m_LastError.
        /// </summary>
        private int SendEmptyPost()
        {
            String response = SendToPrinterFWUpdate(HTTPVerbs.POST, "", "", "", "", 4000);
            if (response.IndexOf("Response Status: OK") == -1)
            {
                m_LastError = "Sending empty POST: " + response;
                WriteToLogFile("@" + m_LastError);
                return -1;
            }
            WriteToLogFile("@Sending empty POST successful.");
            return 0;
        }

        
        /// <summary>
        /// Builds the multipart/form-data body by hand and sends it as post data with an empty
        /// header and footer, so the boundary lines sit inside the body string. ResponseSuccess
        /// becomes true only when the HTTP reply is OK and the XML response has success="true". On
        /// an HTTP failure the data fields stay null.
        /// </summary>
        private FWStatus SendStatusRequest()
        {
            FWStatus retVal = new FWStatus();
            // Must be the same text as the boundary passed to SendToPrinterFWUpdate, which puts it
            // in the Content-Type header; the body's opening and closing delimiters use it too.
            String requestBoundary = "16389574";

            String requestString =
                            "--" + requestBoundary + "\r\n" +
                            "Content-Disposition: form-data; name=\"request\"\r\n" +
                            "Content-Type: text/xml\r\n" +
                            "\r\n" +
                            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n";
            // Only an ActiveConnection of exactly "Wired" selects the wired MAC address; any other
            // value, null included, selects the wireless one.
            if (m_Printer.GeneralInfo.ActiveConnection == "Wired")
            {
                requestString = requestString +
                            "<epos-utility xmlns=\"http://www.mivolix-pos.com/schemas/2012/02/epos-utility\">" +
                                "<mac-address>" + m_Printer.GeneralInfo.MACAddressWired + "</mac-address>" +        // MAC-Adresse adjust
                                "<update>" +
                                    "<request type=\"GetInformation\">" +
                                        "<get-information><model-name/></get-information>" +
                                        "<get-information><version/></get-information>" +
                                        "<get-information><destination/></get-information>" +
                                        "<get-information><model-type/></get-information>" +
                                        "<get-information><status/></get-information>" +
                                    "</request>" +
                                "</update>" +
                            "</epos-utility>\r\n";
            }
            else
            {
                requestString = requestString +
                    "<epos-utility xmlns=\"http://www.mivolix-pos.com/schemas/2012/02/epos-utility\">" +
                        "<mac-address>" + m_Printer.GeneralInfo.MACAddressWireless + "</mac-address>" +        // MAC-Adresse adjust
                        "<update>" +
                            "<request type=\"GetInformation\">" +
                                "<get-information><model-name/></get-information>" +
                                "<get-information><version/></get-information>" +
                                "<get-information><destination/></get-information>" +
                                "<get-information><model-type/></get-information>" +
                                "<get-information><status/></get-information>" +
                            "</request>" +
                        "</update>" +
                    "</epos-utility>\r\n";
            }
            // The trailing "--" after the boundary closes the multipart body; without it the
            // printer would see an unterminated form.
            requestString = requestString +
                            "\r\n" +
                            "--" + requestBoundary + "--\r\n";

            // Gives the status query 10000 ms before the request fails and the caller treats the
            // printer as unreachable.
            String response = SendToPrinterFWUpdate(HTTPVerbs.POST, "", "", requestString, requestBoundary, 10000);
            if (response.IndexOf("Response Status: OK") == -1)
            {
                retVal.ResponseSuccess = false;
                retVal.LastError = "Getting status information: " + response;
                WriteToLogFile("@" + retVal.LastError);
            }
            else
            {
                String responseSuccess = Mivolix.Tools.Tools.GetSubString(response, "<response", "success=\"", "\">");
                retVal.ResponseSuccess = (responseSuccess == "true");
                retVal.LastError = "";
                retVal.ModelName = Mivolix.Tools.Tools.GetSubString(response, "<response", "<model-name>", "</model-name>");
                retVal.Version = Mivolix.Tools.Tools.GetSubString(response, "<response", "<version>", "</version>");
                retVal.Destination = Mivolix.Tools.Tools.GetSubString(response, "<response", "<destination>", "</destination>");
                retVal.ModelType = Mivolix.Tools.Tools.GetSubString(response, "<response", "<model-type>", "</model-type>");
                // Status is read up to the next '<' rather than up to a closing tag, and
                // AdditionalData is searched starting from the status tag.
                retVal.Status = Mivolix.Tools.Tools.GetSubString(response, "<response", "<status>", "<");
                retVal.AdditionalData = Mivolix.Tools.Tools.GetSubString(response, "<status>", "<additional-data>", "</additional-data>");
                WriteToLogFile("@Status request returned: " + retVal.Status + " " + retVal.AdditionalData);
            }
            return retVal;
        }


        //Index of first FW-Section is 0
        //FWSectionnumber is returned by the printer and is different from the array index. Printer stores data section starting from #1
        // FWSectionID == nFWSection
        private int SendDataSection(int DataSectionIndex)
        {
            WriteToLogFile("Sending data section " + DataSectionIndex.ToString() + "...");

            // Used in the Content-Type header and in every part delimiter below; under multipart
            // rules this text must not occur inside the firmware bytes.
            string actualRequestBoundary = "17027368";

            // DataSectionIndex is 1-based. GetRCXFileSection returns null outside array indices 0
            // to 10, so values outside 1 to 11 fail when .Data is read. The digest covers only
            // this section's bytes.
            String hash = Mivolix.REST.REST.GetMD5Hash(m_RCXFile.GetRCXFileSection(DataSectionIndex - 1).Data);
            // The same after-version, E_VersionNumber from the RCX header, is sent with every
            // section.
            String afterVersion = m_RCXFile.E_VersionNumber;

            String header =
                        "--" + actualRequestBoundary + "\r\n" +
                        "Content-Disposition: form-data; name=\"request\"\r\n" +
                        "Content-Type: text/xml\r\n" +
                        "\r\n" +
                        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n";
            if (m_Printer.GeneralInfo.ActiveConnection == "Wired")
            {
                // The request type is the section's Action, set while the RCX header was parsed:
                // ChangeMode for sections 1, 2 and 6 and Update for the others.
                header = header +
                        "<epos-utility xmlns=\"http://www.mivolix-pos.com/schemas/2012/02/epos-utility\">" +
                            "<mac-address>" + m_Printer.GeneralInfo.MACAddressWired + "</mac-address>" +        // MAC-Adresse adjust
                            "<update>" +
                            "<request type=\"" + m_RCXFile.GetRCXFileSection(DataSectionIndex - 1).Action + "\">" +
                            "<after-version>" + afterVersion + "</after-version>" +
                            "</request>" +
                            "<file-digest value=\"" + hash + "\"/>" +
                            "</update>" +
                        "</epos-utility>";
            }
            else
            {
                header = header +
                         "<epos-utility xmlns=\"http://www.mivolix-pos.com/schemas/2012/02/epos-utility\">" +
                             "<mac-address>" + m_Printer.GeneralInfo.MACAddressWireless + "</mac-address>" +        // MAC-Adresse adjust
                             "<update>" +
                             "<request type=\"" + m_RCXFile.GetRCXFileSection(DataSectionIndex - 1).Action + "\">" +
                             "<after-version>" + afterVersion + "</after-version>" +
                             "</request>" +
                             "<file-digest value=\"" + hash + "\"/>" +
                             "</update>" +
                         "</epos-utility>";
            }
            // The header ends by opening a second form part named file. SendToPrinterFWUpdate
            // writes the header, then the section's raw bytes, then the footer, so the bytes land
            // directly inside that part.
            header = header +
                        "\r\n" +
                        "--" + actualRequestBoundary + "\r\n" +
                        "Content-Disposition: form-data; name=\"file\"; filename=\"image.tar\"\r\n" +
                        "Content-Type: application/octet-stream\r\n" +
                        "\r\n";
            String footer =
                        "\r\n" +
                        "--" + actualRequestBoundary + "--\r\n";

            Byte[] headerBytes = null;
            Byte[] footerBytes = null;

            bool success = false;
            // While encoding throws OutOfMemoryException, this collects garbage and tries again
            // every 20 s, with no limit on attempts.
            while (!success)
            {
                try
                {
                    headerBytes = Encoding.UTF8.GetBytes(header);
                    footerBytes = Encoding.UTF8.GetBytes(footer);
                    success = true;
                }
                catch (OutOfMemoryException)
                {
                    WriteToLogFile("Not enough memory available to send FW section. Waiting...");
                    GC.Collect();
                    System.Threading.Thread.Sleep(20000);
                }
            }
            GC.Collect();

            String response = "";
            success = false;
            // Resends the whole section every 20 s, with no limit on attempts, as long as the
            // response text contains "Out of memory". Any other response, success or failure, ends
            // the loop.
            while (!success)
            {
                // 600000 ms gives one section upload up to ten minutes.
                response = SendToPrinterFWUpdate(HTTPVerbs.POST, headerBytes, footerBytes, m_RCXFile.GetRCXFileSection(DataSectionIndex - 1).Data, actualRequestBoundary, 600000);
                if (response.Contains("Out of memory"))
                {
                    //Wait a little
                    WriteToLogFile("Not enough memory available to send FW section. Waiting...");
                    System.Threading.Thread.Sleep(20000);
                }
                else
                {
                    success = true;
                }
            }
            GC.Collect();


            // Two checks in order: the HTTP marker, then the success attribute inside the update
            // element. When a reason element is present, its text replaces the raw response in the
            // error message.
            if (response.IndexOf("Response Status: OK") == -1)
            {
                m_LastError = "Error sending data section " + DataSectionIndex.ToString() + ": " + response;
                WriteToLogFile(m_LastError);
                return -1;
            }
            String succ = Mivolix.Tools.Tools.GetSubString(response, "<update>", "response success=\"", "\"");
            if (String.IsNullOrEmpty(succ) || succ != "true")
            {
                String reason = Mivolix.Tools.Tools.GetSubString(response, "<update>", "<reason>", "</reason>");
                if (!String.IsNullOrEmpty(reason))
                {
                    m_LastError = "Error sending data section " + DataSectionIndex.ToString() + ": " + reason;

                }
                else
                {
                    m_LastError = "Error sending data section " + DataSectionIndex.ToString() + ": " + response;
                }
                WriteToLogFile(m_LastError);
                return -1;
            }

            WriteToLogFile("Data section " + DataSectionIndex.ToString() + " sent successfully.");
            return 0;
        }
        
    
        /// <summary>
        /// Encodes the header, footer and body as UTF-8 and forwards them. Callers pass empty
        /// strings rather than null, because encoding a null string throws.
        /// </summary>
        private String SendToPrinterFWUpdate(HTTPVerbs verb, String header, String footer, String postDataString, String boundary, Int32 timeout)
        {
            Byte[] headerBytes = Encoding.UTF8.GetBytes(header);
            Byte[] footerBytes = Encoding.UTF8.GetBytes(footer);
            Byte[] postData = Encoding.UTF8.GetBytes(postDataString);

            return SendToPrinterFWUpdate(verb, headerBytes, footerBytes, postData, boundary, timeout);
        }

        /// <summary>
        /// Sends one request and returns text instead of throwing. A success gives "Response
        /// Status: &lt;code&gt;\n" followed by the UTF-8 body. A WebException gives its message
        /// plus any response headers. Any other exception gives "Exception: &lt;message&gt;".
        /// Callers look for "Response Status: OK", which the success path writes at the start.
        /// </summary>
        private String SendToPrinterFWUpdate(HTTPVerbs verb, Byte[] header, Byte[] footer, Byte[] postData, String boundary, Int32 timeout)
        {
            try
            {
            
                // Built from the printer's IP address; the certificate callback compares request
                // hosts against this same address.
                String uri = Mivolix.REST.REST.HTTP_PREFIX + m_Printer.GeneralInfo.IPAddress + m_RequestPath;

                m_HttpWebRequest = WebRequest.Create(uri) as HttpWebRequest;

                //Add Authentication
                m_HttpWebRequest.PreAuthenticate = true;
                // The credentials are registered for Digest on this exact URI. Together with
                // PreAuthenticate, later requests to the same URI can send authorization without
                // first waiting for a challenge.
                NetworkCredential networkCredential = new NetworkCredential(m_UserName, m_Password);
                CredentialCache networkCredentialCache = new CredentialCache();
                networkCredentialCache.Add(new Uri(uri), "Digest", networkCredential);

                //PERFORMANCE:
                m_HttpWebRequest.KeepAlive = true;

                m_HttpWebRequest.Credentials = networkCredentialCache;
                m_HttpWebRequest.Timeout = timeout;
                if (!String.IsNullOrEmpty(m_ReferrerPath))
                {
                    m_HttpWebRequest.Referer = Mivolix.REST.REST.HTTP_PREFIX + m_Printer.GeneralInfo.IPAddress + m_ReferrerPath;
                }

                //Add cache policy to prevent old result to be found when using a proxy
                HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                m_HttpWebRequest.CachePolicy = noCachePolicy;

                switch (verb)
                {
                    case HTTPVerbs.GET:
                        m_HttpWebRequest.Method = "GET";
                        break;
                    case HTTPVerbs.POST:
                        m_HttpWebRequest.Method = "POST";
                        break;
                    case HTTPVerbs.PUT:
                        m_HttpWebRequest.Method = "PUT";
                        break;
                    case HTTPVerbs.DELETE:
                        m_HttpWebRequest.Method = "DELETE";
                        break;
                    default:
                        break;
                }

                // Only POST and PUT write a body; GET and DELETE send none.
                if (verb == HTTPVerbs.POST || verb == HTTPVerbs.PUT)
                {
                    // Content-Type is set to multipart only when a boundary is given; the empty
                    // boundary from SendEmptyPost leaves it unset.
                    if (postData != null && !String.IsNullOrEmpty(boundary))
                    {
                        m_HttpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
                    }

                    //Write the request
                    Stream requestStream = m_HttpWebRequest.GetRequestStream();
                    // header, postData and footer must all be non-null because their Length is
                    // read. A failure here is caught below and returned as "Exception: ..." text.
                    requestStream.Write(header, 0, header.Length);
                    requestStream.Write(postData, 0, postData.Length);
                    requestStream.Write(footer, 0, footer.Length);
                    requestStream.Flush();
                    requestStream.Close();
                    requestStream = null;
                }
                postData = null;

                //Get the response
                HttpWebResponse httpWebResponse = (HttpWebResponse)m_HttpWebRequest.GetResponse();
                HttpStatusCode statusCode = httpWebResponse.StatusCode;
                Stream responseStream = httpWebResponse.GetResponseStream();

                MemoryStream ms = new MemoryStream();
                responseStream.CopyTo(ms);
                // Example: a 200 reply becomes "Response Status: OK\n" followed by the body,
                // because HttpStatusCode.OK prints as OK.
                String responseString = "Response Status: " + statusCode.ToString() + "\n" + Encoding.UTF8.GetString(ms.ToArray());
                ms.Close();
                ms = null;
                responseStream.Close();
                responseStream = null;

                return responseString;
            }
            catch(System.Net.WebException exWebException)
            {
                // This text has no "Response Status" prefix, so callers treat it as a failure.
                // Header lines are added only when the server actually answered.
                String exceptionMessage = exWebException.Message + "\n";

                if (exWebException.Response != null)
                {
                    exceptionMessage += "Headers:\n";
                    for (int i = 0; i < exWebException.Response.Headers.Count; i++)
                    {
                        exceptionMessage = exceptionMessage + exWebException.Response.Headers.GetKey(i) + ": " + exWebException.Response.Headers.Get(i) + "\n";
                    }
                }
                return exceptionMessage;
            }
            catch (Exception ex)
            {
                if (ex != null)
                {
                    // Frame 0 is where the exception was thrown. File name and line number come
                    // only from debug symbols; without them the name is null and the line is 0.
                    StackTrace trace = new StackTrace(ex, true);
                    StackFrame frame = trace.GetFrame(0);
                    String file = frame.GetFileName();
                    Int32 line = frame.GetFileLineNumber();
                  

                    WriteToLogFile("@Exception: " + ex.Message);
                    WriteToLogFile("@Exception occured in file " + file + " in line " + line.ToString());
                    WriteToLogFile("@" + trace.ToString());
                    return "Exception: " + ex.Message;
                }
                else
                {
                    return "Error: unknown exception";
                }
            }
        }
    
    
        //Add FirmwareUpdateT88V-i and PrinterID to all log entries
        private void WriteToLogFile(string message, string type = "None")
        {
            String output;

            // Every entry is tagged with the printer's PrinterID, so m_Printer must still be set
            // whenever anything is logged.
            String logPrefix = "FirmwareUpdateT88V-i: PrinterID=" + m_Printer.GeneralInfo.PrinterID + ", ";
            // message must be non-empty, because its first character is read. A leading '@' stays
            // in front of the prefix: "@Retrying" becomes "@FirmwareUpdateT88V-i: PrinterID=<id>,
            // Retrying".
            if (message.Substring(0, 1) != "@")
            {
                output = logPrefix + message;
            }
            else
            {
                output = "@" + logPrefix + message.Substring(1);
            }

            if(type == "None")
            {
                // With the default type, the level is Error when the message contains "error" or
                // "exception" in any letter case, and Info otherwise. For example, "Error loading
                // RCX file..." logs as Error and "RCX file successfully loaded" logs as Info.
                if(message.IndexOf("error", StringComparison.CurrentCultureIgnoreCase) > -1 || message.IndexOf("exception", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(output, "Error");
                }
                else
                {
                    Mivolix.Logging.LogFile.WriteToLogFile(output, "Info");
                }

            }
            else
            {
                Mivolix.Logging.LogFile.WriteToLogFile(output, type);
            }

        }//WriteToLogFile

    }
}
