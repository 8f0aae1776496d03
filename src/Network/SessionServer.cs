/*
 * Keeps a shared session between hosts on the local network in step. A neighbourhood discovery
 * component advertises each host's participant ID, user name and session name as a status message,
 * and a connection server carries session packets between hosts. To join a session that other
 * hosts already advertise, a host sends them enter requests and waits up to three seconds for a
 * SessionInfo packet. That packet carries the participant table and the elapsed session time. The
 * participant with the lowest ID acts as owner: it assigns IDs to newcomers, sends them the full
 * data store and relays data diffs from clients to everyone else. The participant table and the
 * data store each have their own lock object.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Timers;
using UnityEngine;

namespace DORRATEC.Network
{
	public class SessionServer
	{
		public event Action<object, DataEventArgs> EventReceivedData;
		public event Action<object, UserDataEventArgs> EventReceivedPaket;
		public event Action<object, HostEventArgs> EventClientConnect;
		public event Action<object, HostEventArgs> EventClientConnected;
		public event Action<object, HostEventArgs> EventClientDisConnected;
		public event Action<object, HostEventArgs> EventConnectedToSessionOwner;
		public event Action<object, string> EventConnectedToSessionOwnerStarted;
		public event Action<object, string> EventConnectedToSessionOwnerFailed;
		public event Action<object, EventArgs> EventAvailableSessionsChanged;
		public event Action<object, EventArgs> EventUsersChanged;
        public event Action<object, string> EventUserJoinedSession;
        public event Action<object, string> EventUserLeftSession;
        public event Action<object, ClientProgressEventArgs> EventReceivePaketProgress;
		public event Action<object> EventNetworkReset;
		public event Action<object> EventSessionTimeUpdated;//if session time changes
		public event Action<object, string, Exception> EventNDError;

		/// <summary>
		/// Maps participant ID to host address, and the lowest key is the owner. The table is empty
		/// until someone joins or we join someone, and SessionInfo packets replace it wholesale, so
		/// it is read under its lock.
		/// </summary>
		Dictionary<byte, IPAddress> itsSessionParticipants = new Dictionary<byte, IPAddress>();
		object itsSyncObjectSessionParticipants = new object();
		/// <summary>
		/// These three arrays are replaced, never mutated, by UpdateUserSessionLists, so the
		/// getters hand out stable snapshots.
		/// </summary>
		string[] itsListSessions = new string[0];
		string[] itsListUsers = new string[0];
		string[] itsListUsersInSession = new string[0];
		Dictionary<string, SessionInfo> itsDictSessionInfos = new Dictionary<string, SessionInfo>();
		/// <summary>
		/// One-shot timer (AutoReset is off) that ends the wait for a SessionInfo packet after the
		/// join timeout.
		/// </summary>
		Timer itsTimerNetworkConnectTimeout = new Timer();

		private NeighbourhoodDiscovery itsND;
		private ConnectionServer<SessionServerPaket> itsCS;
		/// <summary>
		/// IPv4 addresses of local wired and wireless interfaces, kept as strings; GetIsLocalIP
		/// uses them to recognise our own entries.
		/// </summary>
		private List<string> itsIPsLocal = new List<string>();
		/// <summary>
		/// Last advertised user name per neighbour address; it is never cleared, so names stay
		/// known after a neighbour disappears.
		/// </summary>
		private Dictionary<IPAddress, string> itsDictIPToUserName = new Dictionary<IPAddress, string>();
		/// <summary>
		/// Participant addresses from the previous list update; they are diffed against the current
		/// table to detect joins and leaves.
		/// </summary>
		private List<IPAddress> itsListIPsInSession = new List<IPAddress>();
		/// <summary>
		/// Session being joined while waiting for SessionInfo; while non-null, SessionUsable is
		/// false and further EnterSession calls are ignored.
		/// </summary>
		private string itsWaitingForSessionInfoPaketOnSession = null;
		const float itsWaitingForSessionInfoPaketOnSessionTimeout = 3.0f;

		byte itsSessionParticipantID = 0;
		/// <summary>
		/// Growable buffer; only the first itsDataStoreIndex bytes hold valid data.
		/// </summary>
		byte[] itsDataStore = null;
		object itsSyncObjectDataStore = new object();
		int itsDataStoreIndex = 0;
		string itsUserName = "";
		string itsSessionName = "";
		DateTime itsSessionStartTime;

		public SessionServer(int thePortDiscovery, int thePortConnections, int theDataStoreSize)
		{
			itsTimerNetworkConnectTimeout.AutoReset = false;
			itsTimerNetworkConnectTimeout.Elapsed += HandleTimerNetworkConnectionTimeout;
			itsUserName = "Unnamed";
			itsSessionName = "NewSession";

			// Local addresses must be known before any handler calls GetIsLocalIP.
			RefreshLocalIPList();

			itsND = new NeighbourhoodDiscovery(thePortDiscovery, 2);
			itsND.EventNeighbourAppeared += HandleNeighbourhoodChanged;
			itsND.EventNeighbourRefreshed += HandleNeighbourhoodChanged;
			itsND.EventNeighbourDisappeared += HandleNeighbourhoodChanged;
			itsND.EventError += HandleNDError;
			// Advertises ID 0, "Unnamed" and "NewSession" until the user or a session changes
			// them; nothing is sent before Start().
			UpdateStatusMessage();

			itsCS = new ConnectionServer<SessionServerPaket>(thePortConnections);
			itsCS.EventPaketReceived += HandlePaketReceived;
			itsCS.EventHostDisconnected += HandleHostDisconnected;
			itsCS.EventReceiveProgress += HandleReceiveProgress;
			itsCS.EventNetworkReset += HandleCS_EventNetworkReset;

			itsDataStore = new byte[theDataStoreSize];
		}

		private void HandleReceiveProgress(object theSender, ClientProgressEventArgs theArgs)
		{
			if (EventReceivePaketProgress != null)
				EventReceivePaketProgress(this, theArgs);
		}

		void HandleNeighbourhoodChanged(object theSender, NeighbourhoodDiscovery.NeighbourhoodDiscoveryEventArgs theArgs)
		{
			UpdateUserSessionLists(true);
		}

		/// <summary>
		/// Compares addresses by their string form; if the host held no participant ID, subscribers
		/// get HostID 255.
		/// </summary>
		void HandleHostDisconnected(object theSender, IPAddress theHost)
		{
			itsND.Refresh();

			//remove endpoint from participant list
			byte? ID = null;
			lock (itsSyncObjectSessionParticipants)
			{
				// Only one entry is removed; if several IDs share the address, the last one found
				// goes.
				foreach (byte id in itsSessionParticipants.Keys)
					if (itsSessionParticipants[id].ToString() == theHost.ToString())
						ID = id;
				if (ID != null)
					itsSessionParticipants.Remove(ID.Value);
			}

			UpdateUserSessionLists(true);

			if (EventClientDisConnected != null)
			{
				if (ID != null)
					EventClientDisConnected(this, new HostEventArgs(ID.Value));
				else
					EventClientDisConnected(this, new HostEventArgs(255));
			}
		}

		/// <summary>
		/// Leaves any session by switching to a placeholder session (see ExitAllSessions) before
		/// telling subscribers.
		/// </summary>
		void HandleCS_EventNetworkReset(object theSender)
		{
			ExitAllSessions();
			if (EventNetworkReset != null)
				EventNetworkReset(this);
		}

		/// <summary>
		/// Commands other than these four are ignored.
		/// </summary>
		void HandlePaketReceived(object theSender, ConnectionServerPaketEventArgs<SessionServerPaket> theArgs)
		{
			switch (theArgs.Paket.Command)
			{
				case SessionServerPaket.ePaketCommand.EnterSession:
					ReceivedPaketEnterSession(theArgs.LocalIP, theArgs.RemoteIP, theArgs.Paket);
					break;

				case SessionServerPaket.ePaketCommand.SessionInfo:
					ReceivedPaketSessionInfo(theArgs.Paket);
					break;

				case SessionServerPaket.ePaketCommand.DataFull:
				case SessionServerPaket.ePaketCommand.DataDiff:
					ReceivedPaketData(theArgs.RemoteIP, theArgs.Paket);
					break;

				case SessionServerPaket.ePaketCommand.User:
					ReceivedPaketUser(theArgs.Paket);
					break;
			}
		}

		void ReceivedPaketUser(SessionServerPaket thePaket)
		{
			if (EventReceivedPaket != null)
				EventReceivedPaket(this, new UserDataEventArgs(thePaket.Data));
		}

		void ReceivedPaketEnterSession(IPAddress theLocalIP, IPAddress theRemoteIP, SessionServerPaket thePaket)
		{
			lock (itsSyncObjectSessionParticipants)
			{
				// A lone host first records itself under its current ID, using the local address
				// the request arrived on, so it becomes the first participant and thus the owner.
				if (itsSessionParticipants.Count == 0)
				{
					itsSessionParticipants[itsSessionParticipantID] = theLocalIP;
					UpdateMyParticipantID();
				}
			}

			if (GetIsSessionOwner())
			{//we are session owner
				byte theNewParticipantID = 0;
				lock (itsSyncObjectSessionParticipants)
				{
					// New ID is one above the highest in use, e.g. participants {0, 2} give the
					// newcomer 3.
					theNewParticipantID = (byte)(GetSessionParticipantMaxID() + 1);
					itsSessionParticipants[theNewParticipantID] = theRemoteIP;

					//send the new session infos to all other participants
					foreach (IPAddress theIP in itsSessionParticipants.Values)
					{
						if (GetIsLocalIP(theIP))
							continue;
						// The newcomer is included in this loop, which is how it learns its own ID
						// and the owner's session time.
						itsCS.SendPaket(theIP, SessionServerPaket.CreateSessionInfo(itsSessionName, itsSessionParticipants, GetSessionTimeTicks()));
					}
				}

				if (EventClientConnect != null)
					EventClientConnect(this, new HostEventArgs(theNewParticipantID));

				//send data to new enter
				itsCS.SendPaket(theRemoteIP, SessionServerPaket.CreateData(false, GetCurrentData()));

				if (EventClientConnected != null)
					EventClientConnected(this, new HostEventArgs(theNewParticipantID));
			}
		}

		void HandleNDError(object theSender, string theError, Exception theException)
		{
			if (EventNDError != null)
				EventNDError(this, theError, theException);
		}

		void ReceivedPaketSessionInfo(SessionServerPaket thePaket)
		{
			if (itsWaitingForSessionInfoPaketOnSession != null)
			{
				// Accepts only a packet for the awaited session, and only if that session is not
				// already current.
				if (itsSessionName != thePaket.SessionName && itsWaitingForSessionInfoPaketOnSession == thePaket.SessionName)
				{
					// Must come before adopting the hosts, because it clears the participant table
					// and resets our ID to 0.
					EnterSessionInternal(itsWaitingForSessionInfoPaketOnSession);
					// Backdates the start so elapsed time matches the owner's, e.g. 10 s of ticks
					// gives a start 10 s before now.
					itsSessionStartTime = DateTime.Now - new TimeSpan(thePaket.SessionTime);
					lock (itsSyncObjectSessionParticipants)
					{
						itsSessionParticipants = thePaket.Hosts;
						UpdateMyParticipantID();
					}

					UpdateUserSessionLists(false);
					itsWaitingForSessionInfoPaketOnSession = null;
					itsTimerNetworkConnectTimeout.Stop();
					if (EventConnectedToSessionOwner != null)
						EventConnectedToSessionOwner(this, new HostEventArgs(GetSessionParticipantMinID()));
					if (EventSessionTimeUpdated != null)
						EventSessionTimeUpdated(this);
				}
			}
			else//normal session search update
			{
				// Outside a join, the table is refreshed only while we are already in a populated
				// session with that name.
				if (itsSessionParticipants.Count > 0 && thePaket.SessionName == itsSessionName && itsWaitingForSessionInfoPaketOnSession == null)
				{
					lock (itsSyncObjectSessionParticipants)
					{
						itsSessionParticipants = thePaket.Hosts;
						UpdateMyParticipantID();
					}
				}
			}
		}

		void ReceivedPaketData(IPAddress theRemoteIP, SessionServerPaket thePaket)
		{
			// The owner ignores full snapshots, while a client replaces its whole store with one;
			// diffs are appended on both.
			if (GetIsSessionOwner())
			{
				if (!thePaket.IsDiff)
					return;//full sends are not expected
			}
			else
			{
				if (!thePaket.IsDiff)
					ClearDataStore();
			}

			AddDataToStore(thePaket.Data);

			if (GetIsSessionOwner())
			{
				// The owner relays a client's diff to everyone except the sender.
				if (thePaket.IsDiff)
					DistributeData(thePaket.Data, theRemoteIP);
			}

			if (EventReceivedData != null)
				EventReceivedData(this, new DataEventArgs(thePaket.IsDiff, thePaket.Data));
		}

		void UpdateStatusMessage()
		{
			// Encodes ID, user name and session name with '@' between them, e.g. "2@Player@Lobby".
			itsND.StatusMessage = (new SSHostInfo(itsSessionParticipantID, itsUserName, itsSessionName)).Encode();
		}
		void ExitAllSessions()
		{
			Debug.Log("ExitAllSessions()");
			itsCS.KillAllConnections();

			//enter a random session name, to ensure db == 0 in session routine
			//this makes us exit all started sessions
			int i = 0;
			while (DORRATECUtility.ContainsItem(itsListSessions, "unused" + i.ToString()))
				i++;
			EnterSessionInternal("unused" + i.ToString());
		}

		/// <summary>
		/// Only Wi-Fi and Ethernet IPv4 addresses count; on an exception the list keeps whatever
		/// was added before it.
		/// </summary>
		void RefreshLocalIPList()
		{
			try
			{
				itsIPsLocal.Clear();
				NetworkInterface[] theNetInterfaces = NetworkInterface.GetAllNetworkInterfaces();
				foreach (NetworkInterface theInterface in theNetInterfaces)
				{
					if (theInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || theInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
						foreach (UnicastIPAddressInformation address in theInterface.GetIPProperties().UnicastAddresses)
							if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
								itsIPsLocal.Add(address.Address.ToString());
				}
			}
			catch (Exception ex)
			{
				Debug.LogError("SessionServer: if this exception happens on device, please inform jordan! (REMEMBER WHAT YOU DID!!!)" + ex);
			}
		}


		/// <summary>
		/// Rebuilds all session and user lists from the current neighbourhood. Hosts with empty or
		/// undecodable messages are skipped. Session names are deduplicated, but user names are
		/// not.
		/// </summary>
		void UpdateUserSessionLists(bool theSendLeftJoinedEvents = true)
		{
			List<string> theSessions = new List<string>();
			List<string> theUsers = new List<string>();
			List<string> theUsersInSession = new List<string>();
			var theMessageUsersJoinedSession = new List<string>();
			var theMessageUsersLeftSession = new List<string>();

			itsDictSessionInfos.Clear();
			foreach (NeighbourhoodHost p in itsND.GetNeighbourhood())
			{
				if (string.IsNullOrEmpty(p.Message))
					continue;
				SSHostInfo theHostInfo = SSHostInfo.Decode(p.Message);
				if (theHostInfo != null)
				{
					itsDictIPToUserName[p.Remote] = theHostInfo.UserName;

					if (!theSessions.Contains(theHostInfo.SessionName))
						theSessions.Add(theHostInfo.SessionName);
					theUsers.Add(theHostInfo.UserName);

					if (!itsDictSessionInfos.ContainsKey(theHostInfo.SessionName))
						itsDictSessionInfos[theHostInfo.SessionName] = new SessionInfo();
					// Users are keyed by advertised ID, so two hosts advertising the same ID in
					// one session leave only the later name.
					itsDictSessionInfos[theHostInfo.SessionName].itsUsers[theHostInfo.ID] = theHostInfo.UserName;
				}
			}

			//determine session owners for all found sessions
			foreach (string theSessionName in itsDictSessionInfos.Keys)
			{
				var theSessionInfo = itsDictSessionInfos[theSessionName];
				// Owner is the smallest advertised ID, with 255 as the start value, e.g. IDs {3,
				// 1} give owner 1. A session whose only ID is 255 keeps an empty owner name.
				theSessionInfo.itsSessionOwnerID = 255;
				theSessionInfo.itsSessionOwner = "";
				foreach (byte theID in theSessionInfo.itsUsers.Keys)
				{//check through all users if id is smallest
					if (theID < theSessionInfo.itsSessionOwnerID)
					{
						theSessionInfo.itsSessionOwnerID = theID;
						theSessionInfo.itsSessionOwner = theSessionInfo.itsUsers[theID];
					}
				}
			}

			lock (itsSyncObjectSessionParticipants)
			{
				foreach (byte theID in itsSessionParticipants.Keys)
				{
					// Our own entry is left out; participants with no advertised name appear as
					// "Unknown".
					if (theID != GetMySessionParticipantID())
					{
						var theIP = itsSessionParticipants[theID];
						string theUserName = "Unknown";
						if (itsDictIPToUserName.ContainsKey(theIP))
							theUserName = itsDictIPToUserName[theIP];
						theUsersInSession.Add(theUserName);
					}
				}

				//determine users who joined our session
				foreach (IPAddress theIP in itsSessionParticipants.Values)
				{
					// Joined means a participant address with a known name that was absent from
					// the previous snapshot.
					if (itsDictIPToUserName.ContainsKey(theIP) && !DORRATECUtility.ContainsItem(itsListIPsInSession, theIP))
					{
						theMessageUsersJoinedSession.Add(itsDictIPToUserName[theIP]);
					}
				}

				//determine users who left our session
				for (int i = 0; i < itsListIPsInSession.Count; i++)
				{
					var theIP = itsListIPsInSession[i];
					if (itsDictIPToUserName.ContainsKey(theIP) && !itsSessionParticipants.ContainsValue(theIP))
					{
						theMessageUsersLeftSession.Add(itsDictIPToUserName[theIP]);
					}
				}

				// The snapshot is updated even when events are suppressed, so changes made during
				// session entry are never reported later.
				itsListIPsInSession.Clear();
				itsListIPsInSession.AddRange(itsSessionParticipants.Values);
			}

			itsListSessions = theSessions.ToArray();
			itsListUsers = theUsers.ToArray();
			itsListUsersInSession = theUsersInSession.ToArray();

			if (EventAvailableSessionsChanged != null)
				EventAvailableSessionsChanged(this, EventArgs.Empty);
			if (EventUsersChanged != null)
				EventUsersChanged(this, EventArgs.Empty);

            // Neighbourhood changes and disconnects pass true; session entry and SessionInfo
            // adoption pass false.
            if (theSendLeftJoinedEvents)
            {
                if (EventUserJoinedSession != null)
                {
                    for (int i = 0; i < theMessageUsersJoinedSession.Count; i++)
                        EventUserJoinedSession(this, theMessageUsersJoinedSession[i]);
                }
                if(EventUserLeftSession != null)
                {
                    for (int i = 0; i < theMessageUsersLeftSession.Count; i++)
                    {
                        Debug.Log("user left the session." + theMessageUsersLeftSession[i]);
                        EventUserLeftSession(this, theMessageUsersLeftSession[i]);
                    }
                }
            }   
		}

		IPAddress GetSessionOwnerIP()
		{
			// On an empty table the minimum is 255 and the lookup fails, so every caller here
			// first ensures there are at least two participants.
			return itsSessionParticipants[GetSessionParticipantMinID()];
		}

		byte GetSessionParticipantMinID()
		{
			byte min = 255;
			foreach (byte id in itsSessionParticipants.Keys)
				if (min > id)
					min = id;
			return min;
		}

		byte GetSessionParticipantMaxID()
		{
			// An empty table yields 0.
			byte max = 0;
			foreach (byte id in itsSessionParticipants.Keys)
				if (max < id)
					max = id;
			return max;
		}

		void ClearDataStore()
		{
			// Only the index is reset; the buffer and its capacity are kept and later overwritten.
			lock (itsSyncObjectDataStore)
			{//every session starts with new engine, so we have to delete all other data we kept
				itsDataStoreIndex = 0;
			}
		}

		private void AddDataToStore(byte[] theDataDiff)
		{
			// Null or empty input leaves the store unchanged.
			if (theDataDiff == null)
				return;
			if (theDataDiff.Length == 0)
				return;

			lock (itsSyncObjectDataStore)
			{
				//resize if necessary
				if (itsDataStoreIndex + theDataDiff.Length > itsDataStore.Length)
				{
					// Grows to twice the old size plus the diff, e.g. a 1000 B store at index 900
					// receiving 200 B grows to (1000+200)*2 = 2400 B.
					var theNewSize = ((itsDataStore.Length + theDataDiff.Length) * 2);
					Debug.Log("RESIZE datastore from " + itsDataStore.Length.ToString() + "B to " + theNewSize + "B because of additional data request of " + theDataDiff.Length + "B");
					Array.Resize(ref itsDataStore, theNewSize);
				}

				//copy data in buffer
				Buffer.BlockCopy(theDataDiff, 0, itsDataStore, itsDataStoreIndex, theDataDiff.Length);
				itsDataStoreIndex += theDataDiff.Length;
			}
		}

		private void DistributeData(byte[] theDataDiff, params IPAddress[] theIgnoreIP)
		{
			SessionServerPaket theSendPaket = SessionServerPaket.CreateData(true, theDataDiff);
			// The owner sends the diff to every participant except the ignored and local
			// addresses; a client sends it only to the owner, who relays it.
			if (GetIsSessionOwner())
			{//distribute diffs from client r to all hosts in session
				lock (itsSyncObjectSessionParticipants)
				{
					foreach (IPAddress theSessionHostIP in itsSessionParticipants.Values)
					{
						bool theCancel = false;
						foreach (IPAddress r in theIgnoreIP)
							if (r.ToString() == theSessionHostIP.ToString())
							{
								theCancel = true;
								break;
							}

						if (theCancel) continue;
						if (GetIsLocalIP(theSessionHostIP)) continue;
						itsCS.SendPaket(theSessionHostIP, theSendPaket);
					}
				}
			}
			else//notify owner after receive -> possible improvement: send those messages in a queue
				itsCS.SendPaket(GetSessionOwnerIP(), theSendPaket);
		}

		bool GetIsLocalIP(IPAddress theAddress)
		{
			// String lookup in the IPv4 list, so IPv6 addresses never count as local.
			return itsIPsLocal.Contains(theAddress.ToString());
		}

		//------ PUBLIC METHODS ------>>
		public bool SessionUsable { get { return (itsWaitingForSessionInfoPaketOnSession == null); } }

		private void UpdateMyParticipantID()
		{
			// Takes the entry whose address is local and republishes the status. If none matches
			// the ID is unchanged, and if several match the last one wins.
			foreach (var id in itsSessionParticipants.Keys)
			{
				if (GetIsLocalIP(itsSessionParticipants[id]))
				{
					itsSessionParticipantID = id;
					UpdateStatusMessage();
				}
			}
		}

		public byte GetMySessionParticipantID()
		{
			return itsSessionParticipantID;
		}

		/// <summary>
		/// Replaces the local store only; nothing is sent to other participants.
		/// </summary>
		public void ResetDataStore(byte[] theData)
		{
			ClearDataStore();
			AddDataToStore(theData);
		}

		public bool GetIsParticipantIDUsed(byte theID)
		{
			return itsSessionParticipants.ContainsKey(theID);
		}

		public int GetCurrentDataSize()
		{
			return itsDataStoreIndex;
		}

		public int GetMaxDataSize()
		{
			return itsDataStore.Length;
		}

		public void Start()
		{
			itsND.Start();
			itsCS.Start();
		}

		public void Stop()
		{
			itsND.Stop();
			itsCS.Stop();
		}

		public bool GetIsNetworkSession()
		{
			// True only when at least one other participant is in the table.
			return (itsSessionParticipants.Count > 1);
		}

		public bool GetIsSessionOwner()
		{
			lock (itsSyncObjectSessionParticipants)
			{
				// Alone or with an empty table we count as owner; otherwise we are owner only if
				// the lowest-ID address is ours.
				if (itsSessionParticipants.Count <= 1)
					return true;

				if (GetIsLocalIP(GetSessionOwnerIP()))
					return true;
				return false;
			}
		}

		public string[] GetSessions()
		{
			return itsListSessions;
		}

		public void EnterSession(string theName)
		{
			// Ignored while another join is pending or when the name is already current.
			if (itsWaitingForSessionInfoPaketOnSession != null)
				return;

			// if session is our current one, return
			if (itsSessionName == theName)
				return;

			// Existing connections are dropped before any join attempt, even one that later times
			// out.
			itsCS.KillAllConnections();
			bool theOtherDevicesFound = false;
			List<NeighbourhoodHost> theDevices = new List<NeighbourhoodHost>();

			foreach (NeighbourhoodHost p in itsND.GetNeighbourhood())
			{
				SSHostInfo theHostInfo = SSHostInfo.Decode(p.Message);
				if (theHostInfo != null)
				{//normal session search
					if (theHostInfo.SessionName == theName && !GetIsLocalIP(p.Remote))
					{
						theOtherDevicesFound = true;
						theDevices.Add(p);
					}
				}
			}

			// No other host advertises the session, so it starts locally at once.
			if (!theOtherDevicesFound)
			{
				EnterSessionInternal(theName);
				return;
			}

			// The actual switch happens later in ReceivedPaketSessionInfo; the timer ends the wait
			// if no matching packet arrives.
			itsWaitingForSessionInfoPaketOnSession = theName;
			itsTimerNetworkConnectTimeout.Interval = itsWaitingForSessionInfoPaketOnSessionTimeout * 1000.0f;
			itsTimerNetworkConnectTimeout.Start();

			if (EventConnectedToSessionOwnerStarted != null)
				EventConnectedToSessionOwnerStarted(this, theName);

			foreach (var x in theDevices)
				itsCS.SendPaket(x.Remote, SessionServerPaket.CreateEnterRequest());
		}

		private void HandleTimerNetworkConnectionTimeout(object theSender, ElapsedEventArgs theArgs)
		{
			// On timeout the current session name is unchanged, but the earlier connections stay
			// dropped.
			if (itsWaitingForSessionInfoPaketOnSession != null)
			{
				if (EventConnectedToSessionOwnerFailed != null)
					EventConnectedToSessionOwnerFailed(this, itsWaitingForSessionInfoPaketOnSession);
				itsWaitingForSessionInfoPaketOnSession = null;
			}
		}

		private void EnterSessionInternal(string theName)
		{
			// Resets session time, data store, participant table and our ID to 0, then republishes
			// status. Join and leave events are not raised.
			itsSessionName = theName;
			itsSessionStartTime = DateTime.Now;
			if (EventSessionTimeUpdated != null)
				EventSessionTimeUpdated(this);
			ClearDataStore();
			lock (itsSyncObjectSessionParticipants)
			{
				itsSessionParticipants.Clear();
			}
			itsSessionParticipantID = 0;
			UpdateStatusMessage();
			UpdateUserSessionLists(false);
		}

		public string GetCurrentSessionName()
		{
			return itsSessionName;
		}

		public string UserName
		{
			get { return itsUserName; }
			set
			{
				// Status is republished only when the name actually changes.
				if (itsUserName != value)
				{
					itsUserName = value;
					UpdateStatusMessage();
				}
			}
		}

		public string[] GetUsersInSameSession()
		{
			return itsListUsersInSession;
		}

		public string[] GetUsersInNetwork()
		{
			return itsListUsers;
		}

		public string[] GetUsersInSession(string theSessionName)
		{
			// Returns a copy of the names; an unknown session gives an empty array.
			if (itsDictSessionInfos.ContainsKey(theSessionName))
				return (new List<string>(itsDictSessionInfos[theSessionName].itsUsers.Values).ToArray());
			else
				return new string[0];
		}

		public string GetSessionOfUser(string theUser)
		{
			// Returns the first session listing that user, or null if none does.
			foreach (string theSession in itsDictSessionInfos.Keys)
				if (itsDictSessionInfos[theSession].itsUsers.ContainsValue(theUser))
				{
					return theSession;
				}
			return null;
		}

		public string GetSessionOwnerName(string theSessionName)
		{
			// An unknown session reports our own user name as owner.
			if (itsDictSessionInfos.ContainsKey(theSessionName))
				return itsDictSessionInfos[theSessionName].itsSessionOwner;
			else
				return itsUserName;
		}

		public byte GetSessionOwnerID(string theSessionName)
		{
			// An unknown session reports owner ID 0.
			if (itsDictSessionInfos.ContainsKey(theSessionName))
				return itsDictSessionInfos[theSessionName].itsSessionOwnerID;
			else
				return 0;
		}

		public void SendToOwner(byte[] theData)
		{
			// Sends only as a client of a usable networked session; the owner receives it as a
			// User packet.
			if (!SessionUsable)
				return;
			if (!GetIsNetworkSession())
				return;
			if (GetIsSessionOwner())
				return;
			itsCS.SendPaket(GetSessionOwnerIP(), SessionServerPaket.CreateUser(theData));
		}

		public void DistributeToClient(byte theHostID, byte[] theData)
		{
			if (!SessionUsable)
				return;
			if (!GetIsNetworkSession())
				return;
			if (!GetIsSessionOwner())
				return;

			// Unknown IDs and our own ID are silently ignored.
			if (itsSessionParticipants.ContainsKey(theHostID))
			{
				var theSessionHostIP = itsSessionParticipants[theHostID];
				if (GetIsLocalIP(theSessionHostIP))
					return;
				itsCS.SendPaket(theSessionHostIP, SessionServerPaket.CreateUser(theData));
			}
		}

		public void DistributeToClients(byte[] theData)
		{
			if (!SessionUsable)
				return;
			if (!GetIsNetworkSession())
				return;
			if (!GetIsSessionOwner())
				return;

			lock (itsSyncObjectSessionParticipants)
			{
				// Sends to every participant except ourselves.
				foreach (var theSessionHostIP in itsSessionParticipants.Values)
				{
					if (GetIsLocalIP(theSessionHostIP))
						continue;
					itsCS.SendPaket(theSessionHostIP, SessionServerPaket.CreateUser(theData));
				}
			}
		}

		public void AddData(byte[] theDataDiff)
		{
			if (!SessionUsable)
				return;
			// Stored locally first, then sent: by the owner to all participants, or by a client to
			// the owner, who relays it.
			AddDataToStore(theDataDiff);
			DistributeData(theDataDiff);
		}

		public byte[] GetCurrentData()
		{
			byte[] theData = null;
			lock (itsSyncObjectDataStore)
			{
				// Returns a copy holding only the valid bytes, so later appends do not change it.
				theData = new byte[itsDataStoreIndex];
				Buffer.BlockCopy(itsDataStore, 0, theData, 0, itsDataStoreIndex);
			}
			return theData;
		}

		public long GetSessionTimeTicks()
		{
			// Measured from the start time, which joiners backdate to match the owner.
			return (DateTime.Now - itsSessionStartTime).Ticks;
		}

		//<<------ PUBLIC METHODS ----------------------------
		#region nested types
		public class SessionInfo
		{
			/// <summary>
			/// Set to the smallest advertised ID, or left at 255 when no ID is below that.
			/// </summary>
			public byte itsSessionOwnerID;
			public Dictionary<byte, string> itsUsers = new Dictionary<byte, string>();
			public string itsSessionOwner = "";
		}

		/// <summary>
		/// Separators in the names are replaced with spaces, so Decode splits an encoded value into
		/// exactly three parts. Any other part count, or an ID that is not a byte, is logged and
		/// yields null.
		/// </summary>
		private class SSHostInfo
		{
			public readonly string UserName;
			public readonly string SessionName;
			public readonly byte ID;
			private const char itsSeparator = '@';
			public static SSHostInfo Decode(string theData)
			{
				string[] theParts = theData.Split(itsSeparator);
				if (theParts.Length == 3)
				{
					byte theID = 0;
					if (byte.TryParse(theParts[0], out theID))
					{
						return new SSHostInfo(theID, theParts[1], theParts[2]);
					}
					else
					{
						Debug.LogError("could not parse HostID in '" + theParts[0] + "'");
						return null;
					}
				}
				Debug.LogError("could not decode SSHostInfo:'" + theData + "'");
				return null;
			}
			public SSHostInfo(byte theHostID, string theUserName, string theSessionName)
			{
				ID = theHostID;
				UserName = theUserName.Replace(itsSeparator, ' ');
				SessionName = theSessionName.Replace(itsSeparator, ' ');
			}
			public string Encode()
			{
				return String.Format("{0}{1}{2}{3}{4}", ID, itsSeparator, UserName, itsSeparator, SessionName);
			}
		}

		public class DataEventArgs : EventArgs
		{
			/// <summary>
			/// False means Data is a full snapshot that replaced the whole store.
			/// </summary>
			public readonly bool IsDiff;
			public readonly byte[] Data;
			public DataEventArgs(bool theIsDiff, byte[] theData)
			{
				IsDiff = theIsDiff;
				Data = theData;
			}
		}

		public class UserDataEventArgs : EventArgs
		{
			public readonly byte[] Data;
			public UserDataEventArgs(byte[] theData)
			{
				Data = theData;
			}
		}

		public class HostEventArgs : EventArgs
		{
			/// <summary>
			/// 255 is reported when a disconnected host had no participant ID.
			/// </summary>
			public readonly byte HostID;
			public HostEventArgs(byte theHostID)
			{
				HostID = theHostID;
			}
		}
		#endregion nested types
	}
}
