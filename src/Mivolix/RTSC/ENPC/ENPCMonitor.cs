/*
 * Polls a set of devices for status over UDP port 3289 and reports each status reply through
 * receiver. Start(ip) adds a device with its own connected socket and receive loop, and starts the
 * polling thread when the first device arrives. ThreadFunction runs until the device set is empty,
 * so the Stop overloads join it once the last device is gone. Every polling interval the thread
 * sends STATUS_REQUEST_BYTES to each device and reports devices silent for two intervals. It
 * rebuilds a device's socket after a failed send. Receive turns 27-byte replies into
 * PrinterStatus, stores the status on the ENPCPrinter, which refreshes its timestamp, and raises
 * receiver.
 */
using Mivolix.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Mivolix.RTSC.ENPC
{
    internal class ENPCMonitor
    {
        /// <summary>
        /// Concurrent because callers, the polling thread and receive callbacks all read or change
        /// it.
        /// </summary>
        ConcurrentDictionary<IPAddress, ENPCPrinter> m_Devices = new ConcurrentDictionary<IPAddress, ENPCPrinter>();
        Thread m_Thread;
		const int PORT_NUMBER = 3289;
		/// <summary>
		/// Milliseconds; 30 seconds by default.
		/// </summary>
		int m_PollingInterval = 30000;
		static readonly byte[] STATUS_REQUEST_BYTES = { 0x45, 0x50, 0x53, 0x4F, 0x4E, 0x51, 0x03, 0x00, 0x00, 0x10, 0x00, 0x00, 0x00, 0x00 };

		public delegate void ENPCUpdate(ENPCMonitor m, EnpcStatusEventArgs e);

		public event ENPCUpdate receiver;

		/// <summary>
		/// Exposed in seconds: setting 15 stores 15000, and zero or negative values are ignored.
		/// The getter divides by 1000 with integer division.
		/// </summary>
		public int Interval
		{
			get
			{
				return m_PollingInterval / 1000;
			}
			set
			{
				if (value > 0)
					m_PollingInterval = value * 1000;
			}
		}

		public int Count
		{
			get
			{
				return m_Devices.Count;
			}
		}

		public void Start(IPAddress ip)
        {
            try
            {
                // A device already in the set is ignored; TryAdd also covers two callers adding
                // the same address at once.
                if (!m_Devices.ContainsKey(ip))
                {
                    ENPCPrinter p = new ENPCPrinter (ip);
                    if (m_Devices.TryAdd (ip, p))
                    {
                        // Sets the default remote endpoint, so later Send calls need only the
                        // bytes and length.
                        p.UDPClient.Connect(ip, PORT_NUMBER);
                        p.UDPClient.BeginReceive(Receive, p.UDPClient);

                        // Only the first device starts the thread. After all devices are removed
                        // the thread exits, and the next first device starts a new one.
                        if (m_Devices.Count == 1)
                        {
                            m_Thread = new Thread(ThreadFunction);
                            m_Thread.Start();
                        }

                        LogFile.WriteToLogFile("ENPCMonitor: added a printer. Count=" + m_Devices.Count, "Info");
                    }
                }
            }
			catch (Exception e)
			{
				LogFile.WriteToLogFile("ENPCMonitor.Start exception: " + e.Message, "Error");
			}
		}

		public void Stop (string ip) 
		{
			try
			{
				// Unparsable text is logged as an error and nothing is stopped.
				IPAddress ipAddress = IPAddress.Parse (ip);
				Stop (ipAddress);
			}
			catch (Exception)
			{
				LogFile.WriteToLogFile("ENPCMonitor: exception parsing IP: " + ip, "Error");
			}
		}

		public void Stop (IPAddress ip) 
        {
            LogFile.WriteToLogFile("ENPCMonitor: stop monitoring IP: " + ip.ToString(), "Info");

            ENPCPrinter p;
            // Addresses not in the set are ignored.
            if (m_Devices.TryRemove(ip, out p)) 
            { 
                try 
                { 
                    p.UDPClient.Close(); 
                } 
                catch (Exception) 
                { 
                }

                if (m_Devices.Count == 0)
                {
                    // Waits for the thread to see the empty set. That can take up to its 100 ms
                    // sleep, or longer if it is still in its startup delay or first round.
                    m_Thread.Join();
                }
            }
		}

        public void Stop () 
        {
            try
            {
                // Values is a snapshot, so the sockets can still be closed after the dictionary is
                // cleared.
                ICollection<ENPCPrinter> printers = m_Devices.Values;
                m_Devices.Clear ();

                if (m_Thread != null) 
                {
                    // Sockets are closed only after the thread has ended, so it cannot be sending
                    // on them as they close.
                    m_Thread.Join ();
                }

                foreach (ENPCPrinter p in printers)
                {
                    p.UDPClient.Close();
                }
            }
            catch (Exception)
            {
            }
		}

        // Polling thread function.

        void ThreadFunction()
        {
            // The first status round starts 20 seconds after the thread is created.
            Thread.Sleep(20000);

            int waitTime = 10;

            // With more than 10 devices, sends are spread across the interval. With 30000 ms and
            // 13 devices, waitTime = 30000 / 15 = 2000 ms, so a round takes about 26 s.
            if (m_Devices.Count > 10)
            {
                waitTime = m_PollingInterval / (m_Devices.Count + 2); 
            }
            else
            {
                waitTime = 10;
            }

            // The first round sends once to every device with no no-response check, and failures
            // are ignored.
            foreach (KeyValuePair<IPAddress, ENPCPrinter> kvp in m_Devices)
            {
                try
                {
                    kvp.Value.UDPClient.Send(STATUS_REQUEST_BYTES, STATUS_REQUEST_BYTES.Length);
                    Thread.Sleep(waitTime);
                }
                catch (Exception)
                {
                }
            }

            // Comparing tick differences keeps working when TickCount wraps, because int
            // subtraction wraps the same way.
            int lastPollEvent = Environment.TickCount;

            // Ends once every device has been removed; the set is checked every 100 ms.
            while (m_Devices.Count > 0)
            {
                try
                {
		            Thread.Sleep (100);
                }
                catch (ThreadInterruptedException)
                {
                }

                // lastPollEvent is reset after a round finishes, so rounds start one interval plus
                // the round's own duration apart.
                if (Environment.TickCount - lastPollEvent > m_PollingInterval)
                {
                    if (m_Devices.Count > 10)
                    {
                        waitTime = m_PollingInterval / (m_Devices.Count + 2);           // try to space out the polls
                    }
                    else
                    {
                        waitTime = 10;
                    }

                    foreach (KeyValuePair<IPAddress, ENPCPrinter> kvp in m_Devices)
                    {
                        // Devices whose socket has been closed are skipped.
                        if (kvp.Value.UDPClient.Client != null)
                        {
                            // TimeStamp only changes when a status is stored. A device that never
                            // replied has a default timestamp but a null Status, so it is logged
                            // but raises no event.
                            double elapsedSeconds = DateTime.Now.Subtract(kvp.Value.TimeStamp).TotalSeconds;

                            // The threshold uses integer seconds: 30000 / 1000 * 2 = 60. A silent
                            // device is reported again on every round until it replies.
                            if (elapsedSeconds > m_PollingInterval / 1000 * 2)
                            {
                                LogFile.WriteToLogFile ("ENPCMonitor: no response from printer " + new IPEndPoint(kvp.Key, PORT_NUMBER).ToString(), "Info");

                                if (kvp.Value.Status != null)
                                {
                                    kvp.Value.Status.SetNoResponse (true);
                                    // Subscribers get the last stored status with its no-response
                                    // flag set.
                                    receiver (this, new EnpcStatusEventArgs (new IPEndPoint(kvp.Key, PORT_NUMBER), kvp.Value.Status));
                                }
                            }

                            LogFile.WriteToLogFile("ENPCMonitor: -----> sending GetStatus message to " + new IPEndPoint(kvp.Key, PORT_NUMBER).ToString(), "Info");

                            try
                            {
						        int rc = kvp.Value.UDPClient.Send (STATUS_REQUEST_BYTES, STATUS_REQUEST_BYTES.Length);

                                // A non-positive send count is treated like a failed send: the
                                // socket is closed and replaced with a new connected one.
                                if (rc <= 0)
                                {
                                    LogFile.WriteToLogFile("ENPCMonitor: error sending to device "+ kvp.Key.ToString() +". Attempting to re-connect...", "Error");
                            
                                    kvp.Value.UDPClient.Close();
                                    kvp.Value.UDPClient.Dispose();
                                    ENPCPrinter p = new ENPCPrinter(kvp.Key);
                                    // ConcurrentDictionary allows replacing a value during
                                    // enumeration. The old socket's pending receive then fails
                                    // inside Receive.
                                    m_Devices[kvp.Key] = p;
                                    p.UDPClient.Connect(kvp.Key, PORT_NUMBER);
                                    p.UDPClient.BeginReceive(Receive, p.UDPClient);
                                }

                                Thread.Sleep(waitTime);
                            }
						    catch (Exception ex)
                            {
                                LogFile.WriteToLogFile("ENPCMonitor: ThreadFunction exception for device " + kvp.Key.ToString() + ": '" + ex.Message + "'. Attempting to re-connect...", "Error");

                                try
                                {
                                    kvp.Value.UDPClient.Close();
                                    kvp.Value.UDPClient.Dispose();
                                    ENPCPrinter p = new ENPCPrinter(kvp.Key);
                                    m_Devices[kvp.Key] = p;
                                    p.UDPClient.Connect(kvp.Key, PORT_NUMBER);
                                    p.UDPClient.BeginReceive(Receive, p.UDPClient);
                                }
                                catch (Exception e2)
                                {
                                    LogFile.WriteToLogFile("ENPCMonitor: ThreadFunction exception for device " + kvp.Key.ToString() + ": '" + e2.Message + "'", "Error");
                                }
                            }
                        }
                    }

                    lastPollEvent = Environment.TickCount;
                }
            }
        }

        // Receive callback
        void Receive(IAsyncResult ar)
        {
            try
			{
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
                UdpClient u = ar.AsyncState as UdpClient;

                // Ignores callbacks without a UdpClient state object or not yet completed.
                if (u == null || !ar.IsCompleted) return;

                byte[] data;
                try
                {
                    data = u.EndReceive(ar, ref endpoint);
                }
                finally
                {
                    // Re-arming in finally keeps listening even when EndReceive throws. On a
                    // closed socket BeginReceive itself throws, the outer catch logs a warning,
                    // and that socket's loop ends.
                    u.BeginReceive (Receive, u);
                }

                LogFile.WriteToLogFile("ENPCMonitor message from: " + endpoint.Address.ToString() + " size = " + data.Length, "Info");

                if (receiver == null) return;
                // Datagrams from the socket's own address are ignored.
                if ((u.Client.LocalEndPoint as IPEndPoint).Address.Equals(endpoint.Address)) return;

                    // check the size of the returned message (27 is status response)
                if (data.Length != 27) return;

                // Bytes 15 to 18 become a hex string: bytes 08 00 00 0F give "0x0800000F".
                System.Text.StringBuilder s = new System.Text.StringBuilder("0x");
                for (int i = 15; i < 19; i++)
				{
					s.Append (data [i].ToString ("X2"));
				}

                // Two separate objects, so SetNoResponse on the stored status never changes the
                // one handed to subscribers.
                BriviBex.PrinterStatus storedStatus = new BriviBex.PrinterStatus(s.ToString());
                BriviBex.PrinterStatus reportedStatus = new BriviBex.PrinterStatus(s.ToString());

                // Throws KeyNotFoundException if the device was removed meanwhile; that is logged
                // as a warning and no event is raised.
                ENPCPrinter p = m_Devices[endpoint.Address];
                if (p != null)
                {
                    p.Status = storedStatus;
                }

				receiver(this, new EnpcStatusEventArgs (endpoint, reportedStatus));
			}
			catch (Exception e)
			{
				LogFile.WriteToLogFile("@ENPCMonitor exception: "  + e.Message, "Warning");
			}
		}
	}

	/// <summary>
	/// Keeps only the address of the endpoint it is given.
	/// </summary>
	public class EnpcStatusEventArgs : EventArgs
	{
		public readonly IPAddress ip;
		public readonly BriviBex.PrinterStatus status;

		public EnpcStatusEventArgs(IPEndPoint ep, BriviBex.PrinterStatus asb)
		{
            ip = ep.Address;
			status = asb;
		}
	}

    // This class holds information about us polling a specific printer, including an UDP socket for persistent comms

    public class ENPCPrinter
    {
        public readonly IPAddress IP;
        public UdpClient UDPClient;
        /// <summary>
        /// Null until the first status reply is stored.
        /// </summary>
        BriviBex.PrinterStatus m_Status = null;
        DateTime m_TimeStamp;

        public ENPCPrinter(IPAddress ipAddress)
        {
            IP = ipAddress;
            // The socket is unbound until Start or the polling thread connects it.
            UDPClient = new UdpClient();
        }

        public BriviBex.PrinterStatus Status
        {
            get
            {
                return m_Status;
            }
            set
            {
                // Storing a status also refreshes the timestamp that the polling thread's
                // no-response check uses.
                m_Status = value;
                m_TimeStamp = DateTime.Now;
            }
        }
        public DateTime TimeStamp
        {
            get
            {
                return m_TimeStamp;
            }
        }
    }
}
