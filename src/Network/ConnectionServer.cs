/*
 * Keeps at most one Client<T> per remote IPv4 address, whether that connection was accepted or
 * opened by sending. A listening thread binds the port and accepts connections. It registers each
 * new peer and closes a second connection from an address already in the table. SendPaket opens an
 * outgoing connection to the same port on first use. Client events are forwarded as server events,
 * and a closed client is removed from the table. The accept thread, senders and close handlers all
 * lock the table on itself.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DORRATEC.Network
{
    /// <summary>
    /// A delivered packet, together with the remote and local addresses of the socket it arrived
    /// on.
    /// </summary>
    public class ConnectionServerPaketEventArgs<T> : System.EventArgs
    {
        public readonly T Paket;
        public readonly IPAddress RemoteIP;
        public readonly IPAddress LocalIP;
        public ConnectionServerPaketEventArgs(IPAddress theRemoteIP, IPAddress theLocalIP, T thePaket)
        {
            this.Paket = thePaket;
            this.RemoteIP = theRemoteIP;
            this.LocalIP = theLocalIP;
        }
    }

    public class ConnectionServer<T> where T : class, IPaket, new()
    {
        volatile bool itsRunning = false;
        volatile Socket itsServerSocket;
        Thread itsThreadAccept;
        /// <summary>
        /// Keyed by IPAddress.ToString(); the dictionary object itself is the lock for every access
        /// to it.
        /// </summary>
        volatile Dictionary<string, Client<T>> itsConnections = new Dictionary<string, Client<T>>();
        public event System.Action<object, ConnectionServerPaketEventArgs<T>> EventPaketReceived;
        public event System.Action<object, IPAddress> EventHostDisconnected;
        public event System.Action<object, ClientProgressEventArgs> EventReceiveProgress;
        public event System.Action<object> EventNetworkReset;
        int itsPort;
        /// <summary>
        /// Serialises Stop against the accept thread creating, binding or closing the listening
        /// socket.
        /// </summary>
        object itsStartStopSync = new object();

        public ConnectionServer(int thePort)
        {
            itsPort = thePort;
        }
        /// <summary>
        /// The finalizer stops the listener and all connections if the server is collected while
        /// still running.
        /// </summary>
        ~ConnectionServer()
        {
            Stop();
        }

        public void Start()
        {
            if (!itsRunning)
            {
                itsRunning = true;
                // Nulled so the accept thread creates and binds a fresh listening socket.
                itsServerSocket = null;
                itsThreadAccept = new Thread(ThreadAccept);
                itsThreadAccept.Start();
            }
        }
        /// <summary>
        /// Closing the socket under the lock makes a blocking Accept throw. ThreadAccept catches
        /// that, and the cleared itsRunning ends its loop, so Join returns before the connections
        /// are stopped.
        /// </summary>
        public void Stop()
        {
            if (itsRunning)
            {
                lock (itsStartStopSync)
                {
                    itsRunning = false;
                    if (itsServerSocket != null)
                        itsServerSocket.Close();
                }
                itsThreadAccept.Join();
                KillAllConnections();
            }
        }
        /// <summary>
        /// Stops every client and empties the table while holding its lock.
        /// </summary>
        public void KillAllConnections()
        {
            lock (itsConnections)
            {
                foreach (Client<T> myClient in itsConnections.Values)
                {
                    myClient.Stop();
                }
                itsConnections.Clear();
            }
        }
        public bool IsActive
        {
            get { return itsRunning; }
        }
        /// <summary>
        /// The outgoing Client is created, wired and started before the packet is queued, so the
        /// packet waits in its queue until the receive thread has connected. The remote port is the
        /// listening port, so both sides must use the same port number.
        /// </summary>
        public void SendPaket(IPAddress theAddress, T thePaket)
        {
            string myAddressString = theAddress.ToString();
            lock (itsConnections)
            {
                if (!itsConnections.ContainsKey(myAddressString))
                {
                    Client<T> myNewClient = new Client<T>(theAddress, itsPort);
                    myNewClient.EventPaketReceived += OnClientPaketReceived;
                    myNewClient.EventClientClose += OnClientClosed;
                    myNewClient.EventPaketReceiveProgress += OnClientReceiveProgress;
                    myNewClient.Start();
                    itsConnections[myAddressString] = myNewClient;
                }
                itsConnections[myAddressString].SendPaket(thePaket);
            }
        }
        void ThreadAccept()
        {
            while (itsRunning)
            {
                // The listening socket is created lazily here, both at start and after a network
                // reset has nulled it.
                if (itsServerSocket == null)
                {
                    lock (itsStartStopSync)
                    {
                        //stopped before the socket was made
                        if (!itsRunning)
                            return;
                        itsServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        try
                        {
                            itsServerSocket.Bind(new IPEndPoint(IPAddress.Any, itsPort));
                            // Allows up to 10 pending connections in the backlog.
                            itsServerSocket.Listen(10);
                        }
                        catch (SocketException ex)
                        {
                            //port in use: the server stops
                            DORRATECDebug.LogError("CS: could not listen on port " + itsPort + ": " + ex);
                            itsServerSocket.Close();
                            itsRunning = false;
                            return;
                        }
                    }
                }
                try
                {
                    // Blocks until a peer connects or the listening socket is closed.
                    Socket myConnection = itsServerSocket.Accept();
                    lock (itsConnections)
                    {
                        //already connected? don't connect twice
                        if (itsConnections.ContainsKey(((IPEndPoint)myConnection.RemoteEndPoint).Address.ToString()))
                        {
                            // don't connect twice, close the socket
                            myConnection.Close();
                        }
                        else
                        {
                            //start new connection
                            Client<T> myNewClient = new Client<T>(myConnection);
                            // Registered before Start so the table already holds the client when
                            // it can first raise events.
                            itsConnections[((IPEndPoint)myConnection.RemoteEndPoint).Address.ToString()] = myNewClient;
                            myNewClient.EventPaketReceived += OnClientPaketReceived;
                            myNewClient.EventClientClose += OnClientClosed;
                            myNewClient.EventPaketReceiveProgress += OnClientReceiveProgress;
                            myNewClient.Start();
                        }
                    }
                }
                catch (SocketException ex)
                {
                    // Only NetworkDown drops the listening socket. Other socket errors, including
                    // the one caused by Stop closing it, just loop back to the itsRunning check.
                    if (ex.SocketErrorCode == SocketError.NetworkDown)
                    {
                        lock (itsStartStopSync)
                        {
                            itsServerSocket.Close();
                            itsServerSocket = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    DORRATECDebug.LogError("ex:" + ex);
                }

                //reset network:
                if (itsServerSocket == null)
                {
                    if (EventNetworkReset != null)
                        EventNetworkReset(this);
                    UnityEngine.Debug.LogWarning("CS: Complete connection reset happened");
                }
            }
        }
        /// <summary>
        /// Runs on the closing client's receive thread. The table is indexed by address string, so
        /// the client is found by reference. The event is raised after the lock is released, with
        /// the address parsed back from that key.
        /// </summary>
        void OnClientClosed(object theSender, System.EventArgs theArgs)
        {
            Client<T> myClient = (Client<T>)theSender;
            IPAddress myRemoteIP = null;
            lock (itsConnections)
            {
                string myKey = null;
                myClient.Stop();
                foreach (string myIPString in itsConnections.Keys)
                {
                    if (itsConnections[myIPString] == myClient)
                    {
                        myKey = myIPString;
                    }
                }
                if (myKey != null)
                {
                    myRemoteIP = IPAddress.Parse(myKey);
                    itsConnections.Remove(myKey);
                }
                else
                    DORRATECDebug.LogError("could not remove connection from list: not found");
            }
            if (EventHostDisconnected != null && myRemoteIP != null)
                EventHostDisconnected(this, myRemoteIP);
        }
        /// <summary>
        /// Re-raised with the server as sender; the args still carry the remote and local
        /// addresses.
        /// </summary>
        void OnClientPaketReceived(object theSender, ConnectionServerPaketEventArgs<T> theArgs)
        {
            if (EventPaketReceived != null)
                EventPaketReceived(this, theArgs);
        }
        void OnClientReceiveProgress(object theSender, ClientProgressEventArgs theArgs)
        {
            if (EventReceiveProgress != null)
                EventReceiveProgress(this, theArgs);
        }
    }
}
