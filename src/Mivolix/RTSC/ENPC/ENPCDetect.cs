/*
 * Discovers devices by broadcasting a fixed UDP request on port 3289 from each local IPv4 Ethernet
 * or Wi-Fi address, and raises receiver for each reply. Reading UdpNetworkCardClients binds one
 * socket per local address not yet covered and starts an asynchronous receive loop on it. Start
 * only triggers that binding and logs the result. Send rebinds the same way and then broadcasts.
 * Stop closes and forgets all sockets. A static lock shared by every instance makes an overlapping
 * Send return without doing anything.
 */
using Mivolix.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Mivolix.RTSC.ENPC
{
    internal class ENPCDetect
	{
		// PRIVATE VARIABLES.
		const int PORT_NUMBER = 3289;

		// STATIC VARIABLES.
		private static NamedMonitor s_SendLock = new NamedMonitor();
		/// <summary>
		/// Fixed 14-byte payload sent unchanged with every discovery broadcast.
		/// </summary>
		private static readonly byte[] DISCOVERY_REQUEST_BYTES = new byte[]{0x45, 0x50, 0x53, 0x4F, 0x4E, 0x50, 0x00, 0xFF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
		
		// PRIVATE DATA.

		private static List<IPAddress> _localAddressList;
		/// <summary>
		/// Created on first read of UdpNetworkCardClients; entries are only removed by Stop.
		/// </summary>
		private List<UdpClient> _udpNetworkCardClients;

		// PUBLIC EVENTS.
		public delegate void ENPCReceive(ENPCDetect m, EnpcEventArgs e);
		/// <summary>
		/// Raised from the asynchronous receive callback, not from the thread that called Start or
		/// Send.
		/// </summary>
		public event ENPCReceive receiver;

		// PUBLIC METHODS.

		public void Start()
		{
            // Reading the property is what binds the sockets and starts their receive loops.
            var clients = UdpNetworkCardClients;

            foreach (UdpClient c in clients)
            {
                LogFile.WriteToLogFile ("ENPCDetect found udp client: " + c.Client.LocalEndPoint.ToString (), "Info");
            }
        }

		public void Stop()
		{ 
            // Stop before any Start does nothing; close errors are ignored. Receives still pending
            // on closed sockets end in Receive's catch.
            if (_udpNetworkCardClients != null)
            {
                foreach (UdpClient c in _udpNetworkCardClients)
                {
                    try 
                    { 
                        c.Close (); 
                    }
                    catch 
                    {
                    }
                }

                _udpNetworkCardClients.Clear();
            }
		}

		/// <summary>
		/// ENPC discovery responses are received by this method.
		/// </summary>
		private void Receive(IAsyncResult ar)
		{
			try
			{
                // A placeholder only; EndReceive overwrites it with the sender's address.
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
                UdpClient u = ar.AsyncState as UdpClient;

                if (u == null) return;

                byte[] data = u.EndReceive(ar, ref endpoint);
                // Re-armed before the datagram is handled, so the socket keeps listening whatever
                // the handler does. If EndReceive throws, as it does on a closed socket, the loop
                // for that socket ends.
                u.BeginReceive(Receive, u);

                LogFile.WriteToLogFile("@ENPCDetect received UDP from "  + endpoint.Address.ToString (), "Info");

                if (receiver == null) return;
                // The socket hears its own broadcast, so replies from its own local address are
                // dropped.
                if ((u.Client.LocalEndPoint as IPEndPoint).Address.Equals(endpoint.Address)) return;
                receiver (this, new EnpcEventArgs(endpoint.Address, data));
			}
			catch (Exception)
			{
				// Ignore spurious errors from finished sockets (socket closed while we waiting).
			}
		}
		
		public void Send()
		{
			// TryEnter does not wait: if another thread is already sending, this call returns
			// without broadcasting.
			if (Monitor.TryEnter (s_SendLock))
			{
				try
				{	
					IPEndPoint bc_endpoint = new IPEndPoint(IPAddress.Broadcast, PORT_NUMBER);

					// Going through the property binds sockets for any newly appeared address
					// before broadcasting.
					foreach (UdpClient c in UdpNetworkCardClients)
						{
							try
							{
								LogFile.WriteToLogFile ("@ENPCDetect sending UDP broadcast to " + bc_endpoint.Address.ToString (), "Info");
								// A failure on one socket goes to the console, and the other
								// sockets still send.
								c.Send(DISCOVERY_REQUEST_BYTES, DISCOVERY_REQUEST_BYTES.Length, bc_endpoint);
							}
							catch (Exception e)
							{
								Console.WriteLine (e.Message);
							}
						}
				}
				catch(Exception e)
				{
					throw e;
				}
				finally
				{	//always release the lock exactly once even if an exception appears
					Monitor.Exit(s_SendLock);    
				}
			}
		}

		private static IEnumerable<IPAddress> Local_Network_Addresses
		{
			get
			{
				if (_localAddressList == null)
					_localAddressList = new List<IPAddress>();

				_localAddressList.Clear();

				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				{
					// Only Ethernet and Wi-Fi adapters count, and only their IPv4 addresses;
					// loopback and other interface types are skipped.
					if (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
					{
						foreach (UnicastIPAddressInformation unicastAddress in adapter.GetIPProperties().UnicastAddresses)
						{
							if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
							{
								_localAddressList.Add (unicastAddress.Address);
							}
						}
					}
				}

				return _localAddressList;
			}
		}

		/// <summary>
		/// Return all of the UDP clients known to this instance.
		/// </summary>
		public IEnumerable<UdpClient> UdpNetworkCardClients
		{
			get
			{
				LogFile.WriteToLogFile("@ENPCDetect searches network card clients...", "Info");

				if (_udpNetworkCardClients == null)
					_udpNetworkCardClients = new List<UdpClient>();

				foreach (IPAddress ipAddr in Local_Network_Addresses)
				{
					try
					{
						bool foundClient = false;

						// Addresses that already have a bound socket are skipped, so repeated
						// reads do not bind duplicates.
						foreach (UdpClient client in _udpNetworkCardClients)
						{
							if ((client.Client.LocalEndPoint as IPEndPoint).Address.Equals(ipAddr))
							{
                                foundClient = true;
                            }
                        }

                        if (foundClient)
                        {
                            continue;
                        }
						
						IPEndPoint network = new IPEndPoint(ipAddr, PORT_NUMBER);
						LogFile.WriteToLogFile("@ENPCDetect found network card client: "  + network.ToString(), "Info");
						// Binding to address:3289 can fail, for example when the port is taken.
						// The error is logged, the address is skipped, and it is tried again on
						// the next read.
						UdpClient u = new UdpClient(network);
						// Required before sending to the broadcast address.
						u.EnableBroadcast = true;
						u.BeginReceive (Receive, u);
						_udpNetworkCardClients.Add (u);
					}
					catch (Exception e)
					{
						LogFile.WriteToLogFile("@ENPCDetect exception: "  + e.Message, "Info");
						continue;
					}
				}

				return _udpNetworkCardClients;
			}
		}
	}

	/// <summary>
	/// Carries the replying device's address and the raw reply datagram.
	/// </summary>
	public class EnpcEventArgs : EventArgs
	{
		public readonly IPAddress ip;
		public readonly byte[] bytes;

		public EnpcEventArgs(IPAddress address, byte[] data)
		{
			ip = address;
			bytes = data;
		}
	}
}
