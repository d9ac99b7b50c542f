/*
 * Runs blocking request/response queries against one device over a UDP socket connected to port
 * 3289. The constructors connect and set 5-second send and receive timeouts; on failure they
 * record IsConnected and ErrorMessage instead of throwing. Each query sends a fixed request, waits
 * for one datagram and takes a field at a fixed offset. Queries return "" for a short reply or an
 * exception, except the status query, which returns "Error" on an exception. After Dispose the
 * socket is null, so queries return their failure value.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Mivolix.RTSC.ENPC
{
    public class ENPCQuery : IDisposable
    {
        const int PORT_NUMBER = 3289;

        private byte[] m_receivedBytes;

        private UdpClient m_udp = null;

		// PUBLIC PROPERTIES

        public readonly string ErrorMessage;
        
        /// <summary>
        /// Readonly, so only the constructors set it.
        /// </summary>
        public readonly bool IsConnected = false;
		
        public ENPCQuery(IPAddress ipAddress)
		{
			try 
			{
                m_udp = new UdpClient ();
                m_udp.Connect (ipAddress, PORT_NUMBER);
                // With these timeouts a silent device makes Receive throw a SocketException after
                // 5 s, which the query methods catch.
                m_udp.Client.SendTimeout = 5000;
                m_udp.Client.ReceiveTimeout = 5000;

                IsConnected = true;
            }
            catch (SocketException e)
            {
                IsConnected = false;
                ErrorMessage = "Socket error: " + e.Message + ", code=" + e.ErrorCode.ToString ();
            }
			catch (Exception e2)
            {
                IsConnected = false;
                ErrorMessage = e2.Message;
            }
        }

		public ENPCQuery(string ipAddress)
		{
			try 
			{
				// Invalid text throws FormatException, which the general catch turns into
				// ErrorMessage.
				IPAddress ipa = IPAddress.Parse (ipAddress);
				m_udp = new UdpClient ();
				m_udp.Connect (ipa, PORT_NUMBER);
				m_udp.Client.SendTimeout = 5000;
				m_udp.Client.ReceiveTimeout = 5000;

				IsConnected = true;
			}
			catch (SocketException e)
			{
				IsConnected = false;
				ErrorMessage = "Socket error: " + e.Message + ", code=" + e.ErrorCode.ToString ();
			}
			catch (Exception e2)
			{
				IsConnected = false;
				ErrorMessage = e2.Message;
			}
		}

		public void Dispose()
		{
			if (m_udp == null)
				return;

			m_udp.Close ();
			m_udp.Dispose ();
            m_udp = null;

            // Forces a collection after the socket is released.
            GC.Collect();
        }

        /// <summary>
        /// Performs a Network Printer Control (ENPC) query asking the printer for its MAC address using UDP.
        /// </summary>
        /// <returns>String representation of MAC address. Returns an empty string on error or no response.</returns>
        public string QueryMACAddress()
        {
            string value = "";
            byte[] request = { 0x45, 0x50, 0x53, 0x4F, 0x4E, 0x51, 0x03, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00 };

            try
            {
				m_udp.Send (request, request.Length);
                IPEndPoint ep = new IPEndPoint (IPAddress.Any, 0);
                // The first datagram to arrive is taken as the reply.
                byte[] response = m_udp.Receive (ref ep);
 
                // The MAC address is bytes 14 to 19, so at least 20 bytes are needed. Bytes 00 11
                // 22 33 44 55 become "00:11:22:33:44:55".
                if (response.Length >= 20)
                {
                    byte[] mac_bytes = new byte[6];
                    Array.Copy(response, 14, mac_bytes, 0, mac_bytes.Length);
                    value = BitConverter.ToString(mac_bytes, 0).Replace("-", ":");
                }
                else
                {
                    value = "";
                }
            }
            catch (Exception)
            {
            }

            return value;
        }

		public string QueryUIBModel()
		{
			string value = "";
			byte[] request = { 0x45, 0x50, 0x53, 0x4F, 0x4E, 0x51, 0x03, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00 };

			try
			{
				m_udp.Send (request, request.Length);
				IPEndPoint ep = new IPEndPoint (IPAddress.Any, 0);
				byte[] response = m_udp.Receive (ref ep);

				// The model text starts at offset 20 and ends at the first NUL from offset 21 on.
				// A NUL at 28 gives Substring(20, 8). With no NUL, IndexOf returns -1, Substring
				// throws, and the catch returns "".
				if (response.Length >= (20+10))
				{
					value = System.Text.Encoding.ASCII.GetString (response);
					value = value.Substring (20, value.IndexOf ('\0', 21) - 20);
				}
				else
				{
					value = "";
				}
			}
			catch (Exception)
			{
				value = "";
			}

			return value;
		}

		public string QueryPrinterType()
		{
			string value = "";
			byte[] request = { 0x45, 0x50, 0x53, 0x4F, 0x4E, 0x51, 0x03, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00 };

			try
			{
				m_udp.Send (request, request.Length);
				IPEndPoint ep = new IPEndPoint (IPAddress.Any, 0);
				byte[] response = m_udp.Receive (ref ep);

				// Same scheme starting at offset 56, so the reply must be longer than 57 bytes.
				if (response.Length > 56+1)
				{
					value = System.Text.Encoding.ASCII.GetString (response);
					value = value.Substring (56, value.IndexOf ('\0', 57) - 56);
				}
				else
				{
					value = "";
				}
			}
			catch (Exception)
			{
				value = "";
			}

			return value;
		}

		public string QuerySerialNumber()
		{
			string value = "";
			byte[] request = { 0x45, 0x50, 0x53, 0x4F, 0x4E, 0x51, 0x03, 0x00, 0x00, 0x50, 0x00, 0x00, 0x00, 0x00 };

			try
			{
				m_udp.Send (request, request.Length);
				IPEndPoint ep = new IPEndPoint (IPAddress.Any, 0);
				byte[] response = m_udp.Receive (ref ep);

				// Same extraction as the model query but for a different request; the reply needs
				// more than 21 bytes.
				if (response.Length > 20+1)
				{
					value = System.Text.Encoding.ASCII.GetString (response);
					value = value.Substring (20, value.IndexOf ('\0', 21) - 20);
				}
				else
				{
					value = "";
				}
			}
			catch (Exception)
			{
				value = "";
			}

			return value;
		}

		public string QueryPrinterASBStatus()
		{
			string value = "";
			byte[] request = { 0x45, 0x50, 0x53, 0x4F, 0x4E, 0x51, 0x03, 0x00, 0x00, 0x10, 0x00, 0x00, 0x00, 0x00 };

			try
			{
				m_udp.Send (request, request.Length);
				IPEndPoint ep = new IPEndPoint (IPAddress.Any, 0);
				byte[] response = m_udp.Receive (ref ep);

				// Same hex formatting of bytes 15 to 18 as ENPCMonitor.Receive, so both produce
				// matching status strings.
				if (response.Length >= 27)
				{
					System.Text.StringBuilder s = new System.Text.StringBuilder("0x");
					for (int i = 15; i < 19; i++)
					{
						s.Append (response [i].ToString ("X2"));
					}

					value = s.ToString ();
				}
				else
				{
					value = "";
				}
			}
			catch (Exception)
			{
				// "Error" tells an exception apart from a short reply, which returns "".
				value = "Error";
			}

			return value;
		}

        private void Send(int enpcFunction)
        {

		}

        // Receive callback
        private void Receive(IAsyncResult ar)
        {
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
            UdpClient u = ar.AsyncState as UdpClient;

            if (u == null || !ar.IsCompleted) return;

			try
			{
                m_receivedBytes = u.EndReceive (ar, ref endpoint);
				u.BeginReceive (Receive, u);
			}
            catch (Exception e)
			{
                Console.WriteLine (e.Message);
            }
		}
	}					
}
