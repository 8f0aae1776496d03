/*
 * Runs one TCP connection that exchanges framed packets of type T on two threads. Start spawns a
 * receive thread. If an address was given, that thread connects first. It then starts the sending
 * thread and reads each packet as a header, whose size a fresh T reports, followed by a body,
 * whose size the decoded header gives. Outgoing packets wait in a blocking queue that the sending
 * thread drains, and a null item ends that thread. Received packets, read progress and the
 * connection's close are reported through events raised on the receive thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DORRATEC.Network
{
    /// <summary>
    /// Progress of one header or body read: Current bytes received so far out of All wanted, from
    /// SourceIP.
    /// </summary>
    public class ClientProgressEventArgs : System.EventArgs
    {
        public readonly long Current;
        public readonly long All;
        public readonly IPAddress SourceIP;
        public ClientProgressEventArgs(IPAddress theSourceIP, long theCurrent, long theAll)
        {
            this.SourceIP = theSourceIP;
            this.Current = theCurrent;
            this.All = theAll;
        }
    }

    class Client<T> where T : class, IPaket, new()
    {
        /// <summary>
        /// Shared between SendPaket callers and the sending thread; a null entry is the signal that
        /// stops ThreadSend.
        /// </summary>
        Threading.ProducerConsumerQueue<T> itsSendingQueue = new Threading.ProducerConsumerQueue<T>();
        Socket itsSocket;
        IPAddress itsAddress;
        int itsPort;
    
        public event System.Action<object, ConnectionServerPaketEventArgs<T>> EventPaketReceived;
        public event System.Action<object, System.EventArgs> EventClientClose;
        public event System.Action<object, ClientProgressEventArgs> EventPaketReceiveProgress;

        /// <summary>
        /// Outgoing connection: the socket is created here but only connected on the receive thread
        /// after Start.
        /// </summary>
        public Client(IPAddress theAddress, int thePort)
        {
            itsAddress = theAddress;
            itsPort = thePort;
            itsSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }
        /// <summary>
        /// Accepted connection: itsAddress stays null, so ThreadReceive skips Connect.
        /// </summary>
        public Client(Socket theSocket)
        {
            itsSocket = theSocket;
        }
        public void Start()
        {
            Thread myThreadReceiving = new Thread(ThreadReceive);
            myThreadReceiving.Start();
        }
        /// <summary>
        /// Closing the socket makes the receive thread's pending Receive fail or return, which ends
        /// its loop and raises EventClientClose; the null item ends the sending thread.
        /// </summary>
        public void Stop()
        {
            itsSocket.Close();
            itsSendingQueue.Enqueue(null); //exit sending thread
        }
        public void SendPaket(T thePaket)
        {
            itsSendingQueue.Enqueue(thePaket);
        }
        public IPAddress RemoteIP
        {
            get
            {
                if (itsSocket == null)
                    return null;
                IPEndPoint myEndPoint = (IPEndPoint)itsSocket.RemoteEndPoint;
                return myEndPoint.Address;
            }
        }
        /// <summary>
        /// Reads exactly theSizeWanted bytes into a new buffer, calling Socket.Receive repeatedly
        /// because a stream read may return fewer bytes. It returns less only when Receive returns
        /// 0, meaning the peer closed the connection. For a 10-byte header arriving as 4 then 6
        /// bytes, progress is reported as 4/10 and then 10/10.
        /// </summary>
        int Receive(out byte[] theBuffer, int theSizeWanted)
        {
            theBuffer = new byte[theSizeWanted];
            int myTotalSize = 0;
            while (myTotalSize < theSizeWanted)
            {
                int mySize = itsSocket.Receive(theBuffer, myTotalSize, (theSizeWanted - myTotalSize), SocketFlags.None);
                if (mySize == 0)
                    break;
                myTotalSize += mySize;
                if (EventPaketReceiveProgress != null)
                    EventPaketReceiveProgress(this, new ClientProgressEventArgs(RemoteIP, myTotalSize, theSizeWanted));
            }
            return myTotalSize;
        }
        void ThreadReceive()
        {
            try
            {
                if (itsAddress != null)
                {
                    itsSocket.Connect(new IPEndPoint(itsAddress, itsPort));
                }
                // Nagle's algorithm is turned off so small packets go out at once instead of being
                // held back for coalescing.
                itsSocket.NoDelay = true;

                //sending thread
                Thread myThreadSending = new Thread(ThreadSend);
                myThreadSending.Start();

                while (true)
                {
                    // A fresh T reports the header size before any bytes are read; the decoded
                    // header then supplies the body size.
                    T myNewPaket = new T();
                    
                    int mySizeHeaderWanted = myNewPaket.GetHeaderSize();
                    byte[] myBufferHeader = null;
                    int mySizeHeaderReceived = Receive(out myBufferHeader, mySizeHeaderWanted);
                    if (mySizeHeaderReceived != mySizeHeaderWanted)
                    {
                        DORRATECDebug.LogError("header size wanted:"+mySizeHeaderWanted.ToString()+" header received="+mySizeHeaderReceived.ToString()); 
                        break; //paket is not complete
                    }
                    myNewPaket.DecodeHeader(myBufferHeader);
                    if (mySizeHeaderReceived == 0)
                        break;
                    int mySizeBodyWanted = myNewPaket.GetBodySize();
                    // A body size of 0 or less skips the body read, and the packet is delivered
                    // with its header only.
                    if (mySizeBodyWanted > 0)
                    {
                        byte[] myBufferBody = null;
                        int mySizeBodyReceived = Receive(out myBufferBody, mySizeBodyWanted);
                        if (mySizeBodyReceived != mySizeBodyWanted)
                        {
                            DORRATECDebug.LogError("body size wanted:" + mySizeBodyWanted.ToString() + " body received=" + mySizeBodyReceived.ToString()); 
                            break;// paket is not complete
                        }
                        myNewPaket.DecodeBody(myBufferBody);
                    }
                    if (EventPaketReceived != null)
                        EventPaketReceived(this, new ConnectionServerPaketEventArgs<T>(((IPEndPoint)itsSocket.RemoteEndPoint).Address, ((IPEndPoint)itsSocket.LocalEndPoint).Address, myNewPaket));
                }
            }
            catch (SocketException ex)
            {
                DORRATECDebug.LogError("ClientReceive: SocketException:" + ex);
            }
            catch (System.Exception ex)
            {
                DORRATECDebug.LogError("ClientReceive: Exception:" + ex);
            }

            //socket has been closed:
            if (EventClientClose != null)
                EventClientClose(this, System.EventArgs.Empty);
        }
        /// <summary>
        /// Blocks on the queue between packets. A failed send ends this thread and leaves later
        /// packets unsent while the receive thread keeps running.
        /// </summary>
        void ThreadSend()
        {
            while (true)
            {
                T myPaket = itsSendingQueue.Dequeue();
                if (myPaket == null)
                    break;
                byte[] myBuffer = myPaket.ToBytes();
                try
                {
                    itsSocket.Send(myBuffer);
                }
                catch (System.Exception ex)
                {
                    DORRATECDebug.LogError("ClientSend: Exception:" + ex);
                    break;
                }
            }
        }
    }
}
