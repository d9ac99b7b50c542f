/*
 * Wraps one TCP connection to a printer on port 9100 for exchanging raw bytes. Callers call
 * openPrinter, then sendData and receiveData, then closePrinter. closePrinter swaps in a fresh
 * TcpClient so openPrinter can be called again. Failures are logged and reported as -1 instead of
 * thrown. Log lines get the class name as a prefix and are classed as Error or Info by the private
 * WriteToLogFile.
 */
using Mivolix.Logging;
using System;
using System.Net.Sockets;

namespace Mivolix.EscPos
{
    public class EscPos
    {
        string m_ipAddress;
        /// <summary>
        /// Replaced by closePrinter, because a closed TcpClient cannot connect again.
        /// </summary>
        TcpClient m_clientSocket = new TcpClient();
        
        public EscPos(string ipAddress)
        {
            m_ipAddress = ipAddress;
        }
        
        /*
        Tokens
            return
            0 : succes
            -1 : err
        */
        public int openPrinter()
        {
            int retVal = 0;

            try
            {
                // BeginConnect followed by WaitOne caps the connect attempt at 20 seconds; on
                // timeout the pending attempt is abandoned and -1 is returned.
                IAsyncResult result = m_clientSocket.BeginConnect(m_ipAddress, 9100, null, null);

                bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20));
                if (!success)
                {
                    throw new Exception("Timeout");
                }

                // EndConnect rethrows connection errors, such as a refused connection, into the
                // catch below.
                m_clientSocket.EndConnect(result);
            }
            catch (Exception e)
            {
                WriteToLogFile("openPrinter exception: " + e.Message);
                retVal = -1;
            }

            return retVal;
        }

        public void closePrinter()
        {
            m_clientSocket.Close();
            m_clientSocket = new TcpClient();
        }

        public int sendData(byte[] data)
        {
            int retVal = 0;

            try
            {
                // GetStream throws when the socket is not connected, so calling this before a
                // successful openPrinter returns -1.
                NetworkStream serverStream = m_clientSocket.GetStream();
                serverStream.WriteTimeout = 5000;
                serverStream.Write(data, 0, data.Length);
                serverStream.Flush();
            }
            catch (Exception e)
            {
                WriteToLogFile("sendData exception: " + e.Message);
                retVal = -1;
            }

            return retVal;
        }

        public int receiveData(out byte[] data)
        {
            int retVal = 0;
            data = null;            

            try
            {
                NetworkStream serverStream = m_clientSocket.GetStream();
                serverStream.ReadTimeout = 5000;
                byte[] inStream = new byte[1024];
                // Returns how many bytes arrived, up to 1024, and 0 when the peer has closed. data
                // is always the whole 1024-byte buffer, so callers must use the return value as
                // its valid length. On -1, data stays null.
                retVal = serverStream.Read(inStream, 0, inStream.Length);
                data = inStream;
            }
            catch (Exception e)
            {
                WriteToLogFile("receiveData exception: " + e.Message);
                retVal = -1;
            }

            return retVal;
        }

        private static void WriteToLogFile(string message, string type = "None")
        {
            string s;

            // A leading "@" is kept at the front of the prefixed text: "@x" becomes "@EscPos: x".
            if (message.Substring(0, 1) != "@")
            {
                s = "EscPos: " + message;
            }
            else
            {
                s = "@EscPos: " + message.Substring(1);
            }

            if (type == "None")
            {
                // With no explicit type, the level comes from the text. For example, "openPrinter
                // exception: Timeout" contains "exception", so it is logged as Error.
                if (message.IndexOf("error", StringComparison.CurrentCultureIgnoreCase) > -1 || message.IndexOf("exception", StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    LogFile.WriteToLogFile(s, "Error");
                }
                else
                {
                    LogFile.WriteToLogFile(s, "Info");
                }
            }
            else
            {
                LogFile.WriteToLogFile(s, type);
            }
        }

    }
}
