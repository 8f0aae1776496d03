/*
 * Finds peers on the local IPv4 network with UDP broadcasts on one port. Each message is a
 * four-character type (UP, DOWN or DISC) followed by free-text status. A server thread runs a
 * small state machine: it opens and binds the socket, sends a discovery, then receives and decodes
 * messages, retrying failed steps after a pause. A watchdog thread keeps a clock in seconds,
 * repeats discovery about every 10 to 12 seconds and drops hosts that have been silent for over 30
 * seconds. Known hosts live in a table guarded by its own lock, and changes are reported through
 * events.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DORRATEC.Network
{
	public class NeighbourhoodDiscovery
	{
		Thread itsThreadServer, itsThreadWatchdog;
		int itsPort;
		volatile bool itsRunning;
		/// <summary>
		/// Approximate seconds since the watchdog started, advanced by 0.2 per 200 ms sleep; every
		/// activity time uses this clock, not wall time.
		/// </summary>
		volatile float itsTimeWatchDog = 0;
		/// <summary>
		/// Watchdog time of the last discovery sent or heard; the next automatic discovery is due
		/// about 10 s after it.
		/// </summary>
		volatile float itsTimeLastDiscovery = 0;
		const int itsIntervalDiscovery = 10; //seconds
		const int itsHostMaxTimeWithoutActivity = 30; //seconds

		volatile System.Net.Sockets.Socket itsSocketServer = null;
		/// <summary>
		/// Padded with two spaces so every type is exactly four characters, as DecodeMessage
		/// expects.
		/// </summary>
		const string itsMessageAppear = "UP  ";
		const string itsMessageDisappear = "DOWN";
		const string itsMessageDiscovery = "DISC";
		public class NeighbourhoodDiscoveryEventArgs : System.EventArgs
		{
			public readonly IPAddress Remote;
			public readonly string Message = "";
			public NeighbourhoodDiscoveryEventArgs(IPAddress theAddress, string theMessage)
			{
				Remote = theAddress;
				Message = theMessage;
			}
		}
		public event System.Action<object, NeighbourhoodDiscoveryEventArgs> EventNeighbourAppeared;
		public event System.Action<object, NeighbourhoodDiscoveryEventArgs> EventNeighbourRefreshed;
		public event System.Action<object, NeighbourhoodDiscoveryEventArgs> EventNeighbourDisappeared;
		public event System.Action<object, string, System.Exception> EventError;

		/// <summary>
		/// Server thread step: 1 create the socket, 2 bind, 3 send a discovery, 4 prepare the
		/// endpoint, 5 receive. A negative value marks a failed step that is retried after a pause.
		/// </summary>
		volatile int itsState = 0;
		Dictionary<IPAddress, NeighbourhoodHost> itsNeighbourhood = new Dictionary<IPAddress, NeighbourhoodHost>();
		object itsSyncObjectNeighbourhood = new object();
		object itsStartStopSync = new object();

		string itsStatusMessage = "";
		public string StatusMessage
		{
			get { return itsStatusMessage; }
			// A changed status is broadcast at once as UP, so neighbours update their copy without
			// waiting for a discovery.
			set
			{
				if (itsStatusMessage != value)
				{
					itsStatusMessage = value;
					if (itsRunning)
						SendMessageAppear();
				}
			}
		}

		public NeighbourhoodDiscovery(int thePort, int theWaitAnswerPeriod = 2)
		{
			itsPort = thePort;
		}
		~NeighbourhoodDiscovery()
		{
			Stop();
		}
		/// <summary>
		/// The lock and the itsRunning check keep a second Start from spawning extra threads.
		/// </summary>
		public void Start()
		{
			lock (itsStartStopSync)
			{
				if (!itsRunning)
				{
					itsRunning = true;
					itsThreadServer = new System.Threading.Thread(ServerThread);
					itsThreadServer.Start();
					itsThreadWatchdog = new System.Threading.Thread(WatchdogThread);
					itsThreadWatchdog.Start();
				}
			}
		}
		/// <summary>
		/// Both threads see itsRunning cleared and leave their loops, and closing the socket also
		/// ends a blocking ReceiveFrom. The server thread broadcasts DOWN as it exits.
		/// </summary>
		public void Stop()
		{
			lock (itsStartStopSync)
			{
				itsRunning = false;
				if (itsSocketServer != null)
				{
					itsSocketServer.Close();
					itsSocketServer = null;
				}
			}
		}

		#region public
		/// <summary>
		/// Returns a snapshot array; the NeighbourhoodHost objects in it are shared with the table
		/// and can still change.
		/// </summary>
		public NeighbourhoodHost[] GetNeighbourhood()
		{
			lock (itsSyncObjectNeighbourhood)
			{
				return new System.Collections.Generic.List<NeighbourhoodHost>(itsNeighbourhood.Values).ToArray();
			}
		}

		/// <summary>
		/// Called by the watchdog, at server startup and by users; resetting the timestamp
		/// postpones the next automatic discovery.
		/// </summary>
		public void Refresh()
		{
			itsTimeLastDiscovery = itsTimeWatchDog; //disable the auto-discovery triggered by the watchdog
			SendMessageDiscovery();
		}
		#endregion

		#region private

		/// <summary>
		/// Only the IPv4 addresses of Wi-Fi and Ethernet interfaces count as local, compared by
		/// their string form. An exception while reading the interfaces is logged, and the address
		/// is treated as remote.
		/// </summary>
		bool GetIsLocalIP(IPAddress theAddress)
		{
			try
			{
				foreach (NetworkInterface myInterface in NetworkInterface.GetAllNetworkInterfaces())
				{
					if ((myInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) || (myInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
					{
						IPInterfaceProperties myProperties = myInterface.GetIPProperties();
						foreach (UnicastIPAddressInformation myUnicast in myProperties.UnicastAddresses)
						{
							if (myUnicast.Address.AddressFamily == AddressFamily.InterNetwork)
							{
								if (myUnicast.Address.ToString() == theAddress.ToString())
									return true;
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				UnityEngine.Debug.LogError("NeighbourhoodDiscovery: if this exception happens on device, please inform jordan! (REMEMBER WHAT YOU DID!!!)" + ex);
			}
			return false;
		}
		void DebugPrintNeighbourhood()
		{
			lock(itsSyncObjectNeighbourhood)
			{
			    UnityEngine.Debug.Log("Current Neighbours:");
                foreach (IPAddress myKey in itsNeighbourhood.Keys)
                {
                    NeighbourhoodHost myHost = itsNeighbourhood[myKey];
                    UnityEngine.Debug.Log(" - Host=" + myKey + "  Message=" + myHost.Message + "  LastActive=" +
                                          myHost.LastActivity + "  Remote=" + myHost.Remote);
                }
			}
		}
		void SendMessageDiscovery()
		{
			SendBroadcast(itsPort, itsMessageDiscovery + itsStatusMessage);
		}
		void SendMessageAppear()
		{
			SendBroadcast(itsPort, itsMessageAppear + this.itsStatusMessage);
		}
		void SendBroadcast(int thePort, string theData)
		{
			SendBroadcast(thePort, Encoding.UTF8.GetBytes(theData));
		}
		void SendBroadcast(int thePort, byte[] theData)
		{
			try
			{
				using Socket myNewServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				IPEndPoint myBroadcastEndpoint = new IPEndPoint(IPAddress.Broadcast, thePort);
				myNewServerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
				myNewServerSocket.EnableBroadcast = true;
				myNewServerSocket.SendTo(theData, theData.Length, SocketFlags.None, myBroadcastEndpoint);
			}
			catch (System.Exception ex)
			{
				OnEventError("could not send broadcast for ND", ex);
			}
		}
		/// <summary>
		/// The random offset in [0,1) puts the wait between discoveries somewhere from 10 to 12
		/// seconds, so hosts that started together drift apart. For example, with the last
		/// discovery at 20 and an offset of 0.5, Refresh runs on the first tick above 31. A fresh
		/// offset is drawn after each discovery.
		/// </summary>
		void WatchdogThread()
		{
			itsTimeWatchDog = 0;
			System.Random myRandom = new Random();
			float myTimeOffset = (float)myRandom.NextDouble();
			while (itsRunning)
			{
				try
				{
					Thread.Sleep(200);
				} 
				catch(System.Exception ex)
				{
					UnityEngine.Debug.LogError("Could not wait in watchdog in ND service:" + ex);
				}
				if(itsTimeWatchDog> (itsTimeLastDiscovery + itsIntervalDiscovery + myTimeOffset*2))
				{
					myTimeOffset = (float)myRandom.NextDouble();
					Refresh();
				}
				// The clock adds 0.2 per loop, however long the sleep and the checks actually
				// took.
				itsTimeWatchDog += 0.2f;

				CheckForInactiveHosts();
			}
		}
		/// <summary>
		/// The states advance in order within one pass. State 5 sets 4 after each receive, so the
		/// loop alternates between them until an error occurs.
		/// </summary>
		void ServerThread()
		{
			itsState = 1; //start

			byte[] myReceiveBuffer = new byte[1000];
			EndPoint myEndPointClient = null;

			while (itsRunning)
			{
				//init server socket
				if (itsState == 1)
				{
					try
					{
						itsSocketServer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
						itsSocketServer.EnableBroadcast = true;
						itsState = 2;
					}
					catch (System.Exception ex)
					{
						itsState = -1;
						OnEventError("Could not init ND ServerSocket", ex);
					}
				}

				//bind:
				if (itsState == 2)
				{
					try
					{
						IPEndPoint myServerEP = new IPEndPoint(IPAddress.Any, itsPort);
						itsSocketServer.Bind(myServerEP);
						itsState = 3;
					}
					catch (System.Exception ex)
					{
						itsState = -2;
						OnEventError("could not bind ND Service", ex);
					}
				}

				//refresh all connections:
				if (itsState == 3)
				{
					Refresh();
					itsState = 4;
				}

				//prepare for receive:
				if (itsState == 4)
				{
					try
					{
						// A fresh Any:0 endpoint for each receive; ReceiveFrom overwrites it with
						// the sender's address.
						myEndPointClient = new IPEndPoint(IPAddress.Any, 0);
						itsState = 5;
					}
					catch (System.Exception ex)
					{
						itsState = -4;
						OnEventError("could not reserve endpoint in ND service", ex);
					}
				}

				//receive:
				if (itsState == 5)
				{
					// The clearing matters because DecodeMessage trims trailing zero bytes;
					// without it, a shorter message would carry leftovers of the previous one.
					System.Array.Clear(myReceiveBuffer, 0, myReceiveBuffer.Length); //clear buffer
					int myReceivedBytes = 0;
					try
					{
						myReceivedBytes = itsSocketServer.ReceiveFrom(myReceiveBuffer, ref myEndPointClient);
						itsState = 4;
					}
					catch (SocketException sex)
					{
						// These two errors mean the socket is unusable, so it is closed and state
						// -1 recreates it after the pause. Other errors keep the socket and retry
						// the receive at once.
						if ((sex.SocketErrorCode == SocketError.NotConnected) || (sex.SocketErrorCode == SocketError.NotSocket))
						{
							itsState = -1;
							try
							{
								itsSocketServer.Close();
							}
							catch (System.Exception ex)
							{
								UnityEngine.Debug.LogError("ex on close:"+ex);
							}
							itsSocketServer = null;
						}
						OnEventError("could not receive in ND service", sex);
					}
					catch (System.Exception ex)
					{
						OnEventError("could not receive in ND service", ex);
					}
					// After a caught exception the count is still 0, so this error is raised as
					// well.
					if (myReceivedBytes == 0)
						OnEventError("received empty paket in ND service", null);
					else
						DecodeMessage(myReceiveBuffer, ((IPEndPoint)myEndPointClient).Address);
				}

				//on exception a little break:
				if (itsState < 0)
				{
					// Negating the state retries the failed step; for example, -2 becomes 2 and
					// binds the same socket again.
					try
					{
						System.Threading.Thread.Sleep(2000);
					}
					catch (System.Exception ex)
					{
						this.OnEventError("could not sleep after exception in ND service", ex);
					}
					itsState *= -1;
				}
			}

			//disappear:
			SendBroadcast(itsPort, itsMessageDisappear + itsStatusMessage);
		}
		/// <summary>
		/// Runs on every watchdog tick. Expired keys are collected first because the dictionary
		/// cannot change while it is being enumerated. A host last heard at 5 is dropped on the
		/// first tick above 35.
		/// </summary>
		void CheckForInactiveHosts()
		{
			lock (itsSyncObjectNeighbourhood)
			{
				System.Collections.Generic.List<IPAddress> myKeyList = new System.Collections.Generic.List<IPAddress>();
				foreach (IPAddress myAddress in itsNeighbourhood.Keys)
				{
					if (itsTimeWatchDog > itsNeighbourhood[myAddress].LastActivity + itsHostMaxTimeWithoutActivity)
						myKeyList.Add(myAddress);
				}
				foreach (IPAddress myAddress in myKeyList)
				{
					itsNeighbourhood.Remove(myAddress);
					if (EventNeighbourDisappeared != null)
						EventNeighbourDisappeared(this, new NeighbourhoodDiscoveryEventArgs(myAddress, null));
				}
			}
		}
		void DecodeMessage(byte[] theBuffer, IPAddress theAddress)
		{
			// The buffer is zero-filled before each receive, so trimming '\0' leaves just the text
			// that was sent.
			string myMessageInput = Encoding.UTF8.GetString(theBuffer).Trim('\0');

			//shorter messages cannot be complete or valid
			if(myMessageInput.Length<4)
			{
				UnityEngine.Debug.LogError("Message too short");
				return;
			}

			//ignore own messages:
			if (GetIsLocalIP(theAddress))
				return;

			string myMessageType = myMessageInput.Substring(0, 4);
			string myMessageUser = "";
			if (myMessageInput.Length > 4) //message without content is allowed
				myMessageUser = myMessageInput.Substring(4);

			if (myMessageType == itsMessageAppear)
			{
				OnRefreshedHost(theAddress, myMessageUser);
			}
			else if (myMessageType == itsMessageDisappear)
			{
				lock (itsSyncObjectNeighbourhood)
				{
					if (itsNeighbourhood.ContainsKey(theAddress))
					{
						itsNeighbourhood.Remove(theAddress);

						//inform over event:
						if (EventNeighbourDisappeared != null)
							EventNeighbourDisappeared(this, new NeighbourhoodDiscoveryEventArgs(theAddress, myMessageUser));
					}
				}
			}
			else if (myMessageType == itsMessageDiscovery)
			{
				// Hearing another host's discovery also postpones this host's own, since every
				// listening host answers that one with UP. The sender is recorded too, because a
				// DISC carries its status text.
				itsTimeLastDiscovery = itsTimeWatchDog;
				//refresh itself in other people network
				SendMessageAppear();
				OnRefreshedHost(theAddress, myMessageUser);
			}
			else
			{
				UnityEngine.Debug.LogWarning("Unknown Message:" + myMessageType);
			}
		}
		/// <summary>
		/// Adds an unknown host and raises Appeared, or updates the known host's message and
		/// activity time and raises Refreshed. The handlers run while the table lock is held.
		/// </summary>
		void OnRefreshedHost(IPAddress theAddress, string theUserMessage)
		{
			lock (itsSyncObjectNeighbourhood)
			{
				//don't add to exsisting file, but refresh
				if(!itsNeighbourhood.ContainsKey(theAddress))
				{
					itsNeighbourhood[theAddress] = new NeighbourhoodHost(theAddress, theUserMessage, itsTimeWatchDog);
					if (EventNeighbourAppeared != null)
						EventNeighbourAppeared(this, new NeighbourhoodDiscoveryEventArgs(theAddress, theUserMessage));
				}
				else
				{
					itsNeighbourhood[theAddress].Message = theUserMessage;
					itsNeighbourhood[theAddress].LastActivity = itsTimeWatchDog;
					if (EventNeighbourRefreshed != null)
						EventNeighbourRefreshed(this, new NeighbourhoodDiscoveryEventArgs(theAddress, theUserMessage));
				}
			}
		}
        /// <summary>
        /// Raised for caught errors on both threads; theException is null for the empty-packet
        /// case.
        /// </summary>
        public virtual void OnEventError(string theError, System.Exception theException)
        {
            if (EventError != null)
                EventError(this, theError, theException);
        }

		#endregion
	}
}
