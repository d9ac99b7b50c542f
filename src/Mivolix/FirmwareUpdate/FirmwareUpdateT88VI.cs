/*
 * Uploads one firmware file to one printer in a single HTTPS POST. The constructor checks the
 * RCXFile once and keeps the outcome in m_DataValid and m_LastError. UpdateFirmware runs only if
 * that check passed: it wraps the whole file data in a one-part multipart/form-data body and hands
 * it to REST.SendToPrinterBinary with the printer's UserName and Password and Basic
 * authentication, then judges success from the start of REST's reply text. Every log line goes
 * through WriteToLogFile, which puts the overridable LogName and the printer ID in front. CleanUp
 * drops the printer and file references, so it has to come after UpdateFirmware.
 */
using System;
using System.IO;
using System.Text;

namespace Mivolix.FirmwareUpdate
{
    /// <summary>
    /// Firmware update of a TM-T88VI: the whole RCX file is uploaded in one multipart POST to the
    /// printer's /webconfig/firmware_update.cgi; the printer then updates and restarts by itself.
    /// </summary>
    public class FirmwareUpdateT88VI
    {
        protected BriviBex.Printer m_Printer = null;
        protected RCXFile m_RCXFile = null;
        protected string m_FileName = "";
        /// <summary>
        /// Set once by the constructor and checked first by UpdateFirmware, so a file that failed
        /// the check never reaches the printer.
        /// </summary>
        protected bool m_DataValid = false;
        /// <summary>
        /// Holds the text of the latest failure; only the constructor clears it, and a successful
        /// upload leaves it as it was.
        /// </summary>
        protected string m_LastError = "";

        private const string RequestPath = "/webconfig/firmware_update.cgi";
        /// <summary>
        /// The same string goes into the body delimiters and, through SendToPrinterBinary, into the
        /// Content-Type header; if it occurred inside the firmware bytes, a multipart parser would
        /// end the part at that point.
        /// </summary>
        private const string RequestBoundary = "----MivolixFirmwareUpdateBoundary7d3a9c";


        public FirmwareUpdateT88VI(string fileName, RCXFile rcxFile, BriviBex.Printer printer)
        {
            // Fields are assigned before the checks so the log lines below already carry the
            // PrinterID; LogName is virtual and C# dispatches to the derived override even inside
            // this base constructor, so a subclass's name appears in these lines too.
            m_FileName = fileName ?? "";
            m_RCXFile = rcxFile;
            m_Printer = printer;

            // Empty data counts as invalid just like null, so a zero-byte file is never sent; the
            // model is checked only once data is present.
            if (m_RCXFile == null || m_RCXFile.GetRCXFileData() == null || m_RCXFile.GetRCXFileData().Length == 0)
            {
                m_DataValid = false;
                m_LastError = "Error loading RCX file: no data";
                WriteToLogFile(m_LastError);
            }
            else if (m_RCXFile.PrinterModel != RCXFile.PrinterModels.TM_T88VI)
            {
                m_DataValid = false;
                m_LastError = "Error loading RCX file: wrong printer type";
                WriteToLogFile(m_LastError);
            }
            else
            {
                m_DataValid = true;
                m_LastError = "";
                WriteToLogFile("RCX file successfully loaded");
            }
        }

        // Name in the log lines
        protected virtual string LogName
        {
            get { return "FirmwareUpdateT88VI"; }
        }

        /// <summary>
        /// After this, UpdateFirmware would dereference the null m_Printer and m_RCXFile, so call
        /// it only once the update is over; logging still works, with an empty PrinterID.
        /// </summary>
        public void CleanUp()
        {
            // The RCX file is cached by PICAgentFile and may serve other printers: only drop the references
            m_Printer = null;
            m_RCXFile = null;
            GC.Collect();
        }

        public bool IsDataValid()
        {
            return m_DataValid;
        }

        //returns 0 if update is sucessful; -1 when s.th. is wrong
        public Int32 UpdateFirmware()
        {
            // Checked first, so a rejected file makes no network call; the constructor's reason in
            // m_LastError is replaced by this generic text.
            if (!m_DataValid)
            {
                m_LastError = "RCX data is not valid.";
                WriteToLogFile(m_LastError);
                return -1;
            }

            WriteToLogFile("Update process started...");

            // One part "file" holding the whole RCX file
            string header =
                        "--" + RequestBoundary + "\r\n" +
                        "Content-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(m_FileName) + "\"\r\n" +
                        "Content-Type: application/octet-stream\r\n" +
                        "\r\n";
            // The header above ends with a blank line before the raw bytes; this footer's leading
            // CRLF belongs to the closing delimiter, so the firmware part ends exactly where the
            // data array ends.
            string footer =
                        "\r\n" +
                        "--" + RequestBoundary + "--\r\n";

            // Path.GetFileName above keeps only the last path segment, e.g. fw/update.rcx gives
            // update.rcx, and an empty m_FileName gives filename="".
            Byte[] headerBytes = Encoding.UTF8.GetBytes(header);
            Byte[] footerBytes = Encoding.UTF8.GetBytes(footer);
            Byte[] data = m_RCXFile.GetRCXFileData();
            // Header, data and footer are laid out back to back; for a 1,000,000-byte file and a
            // 150-byte header the array is 1,000,197 bytes, since the footer is 47, and the file
            // is held twice in memory while this copy lives.
            Byte[] body = new Byte[headerBytes.Length + data.Length + footerBytes.Length];
            Array.Copy(headerBytes, 0, body, 0, headerBytes.Length);
            Array.Copy(data, 0, body, headerBytes.Length, data.Length);
            Array.Copy(footerBytes, 0, body, headerBytes.Length + data.Length, footerBytes.Length);

            WriteToLogFile("Sending firmware file (" + data.Length.ToString() + " bytes)...");
            // 600000 ms gives the request up to ten minutes; REST reports request failures as text
            // rather than exceptions, so the result is only checked below.
            String response = Mivolix.REST.REST.SendToPrinterBinary(m_Printer.GeneralInfo.IPAddress + RequestPath, body, RequestBoundary, m_Printer.UserName, m_Printer.Password, "Basic", 600000);
            // Drops this method's reference to the large body before the forced collection.
            body = null;
            GC.Collect();

            // A 200 reply reads "Response Status: OK"; another 2xx status such as 202 reads
            // "Response Status: Accepted" and takes this branch, as does an error status, which
            // arrives as "Error: ...".
            if (!response.StartsWith("Response Status: OK"))
            {
                m_LastError = "Error sending firmware file: " + response;
                WriteToLogFile(m_LastError);
                return -1;
            }

            WriteToLogFile("Firmware file sent successfully.");
            // 0 only means the printer accepted the upload; the update and restart that follow are
            // not awaited.
            return 0;
        }


        //Add the class name and PrinterID to all log entries
        protected void WriteToLogFile(string message, string type = "None")
        {
            String output;

            String logPrefix = LogName + ": PrinterID=" + (m_Printer != null && m_Printer.GeneralInfo != null ? m_Printer.GeneralInfo.PrinterID : "") + ", ";
            // message must not be empty, since Substring(0, 1) throws on "". A leading @ is moved
            // ahead of the prefix, e.g. "@x" for printer P1 becomes "@FirmwareUpdateT88VI:
            // PrinterID=P1, x", so LogFile still treats it as a detail line.
            if (message.Substring(0, 1) != "@")
            {
                output = logPrefix + message;
            }
            else
            {
                output = "@" + logPrefix + message.Substring(1);
            }

            if (type == "None")
            {
                // The words are searched without case in the message before the prefix is added,
                // so "Error loading RCX file: no data" is logged at Error level and "Update
                // process started..." at Info.
                if (message.IndexOf("error", StringComparison.CurrentCultureIgnoreCase) > -1 || message.IndexOf("exception", StringComparison.CurrentCultureIgnoreCase) > -1)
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
