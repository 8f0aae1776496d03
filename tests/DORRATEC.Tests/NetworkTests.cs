/*
 * Tests the networking against a real peer and against raw loopback sockets. The example program
 * runs as a separate process in another network namespace, and the tests drive
 * NeighbourhoodDiscovery, ConnectionServer and SessionServer against it. Event handlers turn
 * events into strings with Record, which go into a concurrent queue. WaitUntil polls Happened
 * until the expected string appears or its time limit fails the test. Peer wraps the example's
 * process: it writes lines to its standard input and collects its standard output.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DORRATEC.Network;
using Xunit;

namespace DORRATEC.Tests
{
	// Runs in the namespace dorratec-a of tests/lan.sh, with the example as peer in the namespace that
	// DORRATEC_PEER_NETNS names (tests/run.sh sets it). The tests of one class never run in parallel.
	public class NetworkTests
	{
		const int PortDiscovery = 32100; // the example's ports
		const int PortConnections = 32101;
		/// <summary>
		/// The base port for ConnectionServer tests on loopback; each such test adds its own offset
		/// so that their listeners do not meet.
		/// </summary>
		const int PortLoopback = 32120;

		readonly string itsPeerNamespace;
		/// <summary>
		/// Filled by event handlers on library threads, hence a concurrent queue; xUnit builds a
		/// new instance for each test, so every test starts with an empty record.
		/// </summary>
		readonly ConcurrentQueue<string> itsEvents = new ConcurrentQueue<string>();

		public NetworkTests()
		{
			itsPeerNamespace = Environment.GetEnvironmentVariable("DORRATEC_PEER_NETNS");
			// Without a peer namespace the constructor throws, which fails every test of this
			// class outside the virtual LAN.
			if (string.IsNullOrEmpty(itsPeerNamespace))
				throw new InvalidOperationException("network tests broadcast: run them on the virtual LAN with bash tests/run.sh");
		}

		void Record(string theEvent)
		{
			itsEvents.Enqueue(theEvent);
		}

		bool Happened(string theEvent)
		{
			// This is a prefix match, so a caller can wait for an event without knowing the rest
			// of its text; for example, "disappeared" matches any host.
			return itsEvents.Any(myEvent => myEvent.StartsWith(theEvent));
		}

		static void WaitUntil(Func<bool> theCondition, string theWhat, int theSeconds = 10)
		{
			Stopwatch myWatch = Stopwatch.StartNew();
			while (!theCondition())
			{
				// The condition is checked before each sleep, so one that never turns true fails
				// after about theSeconds plus one 50 ms step.
				Assert.True(myWatch.Elapsed.TotalSeconds < theSeconds, "timed out waiting for " + theWhat);
				Thread.Sleep(50);
			}
		}

		static byte[] Bytes(string theText)
		{
			return Encoding.UTF8.GetBytes(theText);
		}

		static TcpClient Connect(int thePort)
		{
			// Tries 51 times, 100 ms apart, for roughly five seconds; the failure on the last try
			// is not caught and fails the test.
			for (int i = 0; ; i++)
			{
				try
				{
					// ReceiveTimeout makes a read that gets no answer throw after five seconds
					// instead of hanging the test.
					return new TcpClient(IPAddress.Loopback.ToString(), thePort) { ReceiveTimeout = 5000 };
				}
				catch (SocketException) when (i < 50)
				{
					Thread.Sleep(100); // the accept thread binds after Start
				}
			}
		}

		SessionServer StartSessionServer(int thePortConnections = PortConnections)
		{
			SessionServer myServer = new SessionServer(PortDiscovery, thePortConnections, 4);
			myServer.UserName = "UserA";
			myServer.EventConnectedToSessionOwner += (theSender, theArgs) => Record("owner " + theArgs.HostID);
			myServer.EventConnectedToSessionOwnerFailed += (theSender, theSession) => Record("failed " + theSession);
			myServer.EventClientConnected += (theSender, theArgs) => Record("client " + theArgs.HostID);
			myServer.EventClientDisConnected += (theSender, theArgs) => Record("disconnected " + theArgs.HostID);
			myServer.EventUserLeftSession += (theSender, theUser) => Record("left " + theUser);
			// Data is recorded with "diff" or "full" in front, so a test can tell whether a whole
			// store or only an addition arrived.
			myServer.EventReceivedData += (theSender, theArgs) => Record((theArgs.IsDiff ? "diff " : "full ") + Encoding.UTF8.GetString(theArgs.Data));
			myServer.Start();
			return myServer;
		}

		// The example, run as the peer in its own namespace; what it prints is collected.
		sealed class Peer : IDisposable
		{
			readonly Process itsProcess;
			readonly StringBuilder itsOutput = new StringBuilder();

			public Peer(string theNamespace, string theUserName, string theSessionName)
			{
				// The example's build output is found by a path relative to the test's own output
				// folder.
				string myExample = Path.Combine(AppContext.BaseDirectory, "../../../../../example/bin/Debug/net10.0/Example.dll");
				// ip netns exec runs dotnet with the example inside the peer's namespace; input
				// and output are redirected so that Type and Printed can talk to it.
				ProcessStartInfo myStart = new ProcessStartInfo("ip") { RedirectStandardInput = true, RedirectStandardOutput = true };
				foreach (string myArgument in new[] { "netns", "exec", theNamespace, "dotnet", myExample, theUserName, theSessionName })
					myStart.ArgumentList.Add(myArgument);
				itsProcess = Process.Start(myStart);
				// Output lines arrive on another thread while Printed reads them on the test
				// thread, so both lock the builder.
				itsProcess.OutputDataReceived += (theSender, theArgs) => { lock (itsOutput) itsOutput.AppendLine(theArgs.Data); };
				itsProcess.BeginOutputReadLine();
			}

			public void Type(string theLine)
			{
				itsProcess.StandardInput.WriteLine(theLine);
				itsProcess.StandardInput.Flush();
			}

			public bool Printed(string theText)
			{
				lock (itsOutput)
					return itsOutput.ToString().Contains(theText);
			}

			public void End()
			{
				// Closing standard input makes the example's ReadLine return null, so the example
				// leaves its loop and calls Stop, which is the orderly end the tests wait for.
				itsProcess.StandardInput.Close();
				Assert.True(itsProcess.WaitForExit(10000), "the peer did not end");
			}

			public void Kill()
			{
				// Killing the process skips the example's Stop, so the peer sends no goodbye.
				itsProcess.Kill();
				itsProcess.WaitForExit();
			}

			public void Dispose()
			{
				// Kills a peer that a failed test left running, so no example process outlives its
				// test.
				if (!itsProcess.HasExited)
					itsProcess.Kill();
				itsProcess.Dispose();
			}
		}

		[Fact]
		public void DiscoverySeesThePeerAppearAndDisappear()
		{
			NeighbourhoodDiscovery myDiscovery = new NeighbourhoodDiscovery(PortDiscovery);
			myDiscovery.EventNeighbourAppeared += (theSender, theArgs) => Record("appeared " + theArgs.Message);
			myDiscovery.EventNeighbourDisappeared += (theSender, theArgs) => Record("disappeared " + theArgs.Remote);
			myDiscovery.Start();
			try
			{
				using Peer myPeer = new Peer(itsPeerNamespace, "UserB", "found");
				// The appeared message carries the peer's user name, so the wait matches on UserB
				// rather than on any host.
				WaitUntil(() => itsEvents.Any(myEvent => myEvent.StartsWith("appeared") && myEvent.Contains("UserB")), "the peer appearing");
				NeighbourhoodHost myHost = Assert.Single(myDiscovery.GetNeighbourhood()); // own broadcasts are ignored
				Assert.Contains("UserB", myHost.Message);
				myPeer.End();
				// The peer's orderly end must remove it by its Remote address and leave the
				// neighbourhood empty.
				WaitUntil(() => Happened("disappeared " + myHost.Remote), "the peer disappearing");
				Assert.Empty(myDiscovery.GetNeighbourhood());
			}
			finally
			{
				myDiscovery.Stop();
			}
		}

		[Fact]
		public void DiscoveryDropsASilentHostAfter30Seconds()
		{
			NeighbourhoodDiscovery myDiscovery = new NeighbourhoodDiscovery(PortDiscovery);
			myDiscovery.EventNeighbourDisappeared += (theSender, theArgs) => Record("disappeared");
			myDiscovery.Start();
			try
			{
				using Peer myPeer = new Peer(itsPeerNamespace, "UserB", "silent");
				WaitUntil(() => myDiscovery.GetNeighbourhood().Length == 1, "the peer appearing");
				myPeer.Kill(); // no goodbye
				// After 25 silent seconds the host must still be listed, and it must drop within
				// 15 more seconds; together these bracket the 30 seconds in the test's name.
				Thread.Sleep(25000);
				Assert.Single(myDiscovery.GetNeighbourhood());
				WaitUntil(() => Happened("disappeared"), "the silent peer dropping out", 15);
			}
			finally
			{
				myDiscovery.Stop();
			}
		}

		[Fact]
		public void ConnectionServerReceivesAnswersAndReportsTheClosedHost()
		{
			ConnectionServer<SessionServerPaket> myServer = new ConnectionServer<SessionServerPaket>(PortLoopback);
			myServer.EventPaketReceived += (theSender, theArgs) => Record("paket " + theArgs.Paket.Command + " " + Encoding.UTF8.GetString(theArgs.Paket.Data));
			myServer.EventHostDisconnected += (theSender, theHost) => Record("host gone " + theHost);
			myServer.EventReceiveProgress += (theSender, theArgs) => Record("progress " + theArgs.Current + "/" + theArgs.All);
			myServer.Start();
			try
			{
				using TcpClient myClient = Connect(PortLoopback);
				// The bytes come from a plain TcpClient, so the server must split the paket into
				// header and body on its own.
				myClient.GetStream().Write(SessionServerPaket.CreateUser(Bytes("hello")).ToBytes());
				WaitUntil(() => Happened("paket User hello"), "the paket");
				// The progress event must report the whole five-byte body of "hello" as received.
				Assert.True(Happened("progress 5/5"), "EventReceiveProgress of the accepted connection");

				myServer.SendPaket(IPAddress.Loopback, SessionServerPaket.CreateData(true, Bytes("answer")));
				// Exactly one header plus the six bytes of "answer" is read; a shorter answer
				// blocks until ReceiveTimeout fails the test.
				byte[] myAnswer = new byte[new SessionServerPaket().GetHeaderSize() + 6];
				myClient.GetStream().ReadExactly(myAnswer);
				SessionServerPaket myPaket = DataTests.Decode(myAnswer);
				Assert.Equal(SessionServerPaket.ePaketCommand.DataDiff, myPaket.Command);
				Assert.Equal(Bytes("answer"), myPaket.Data);

				// Closing the client must make the server report the loopback host as gone.
				myClient.Close();
				WaitUntil(() => Happened("host gone " + IPAddress.Loopback), "EventHostDisconnected");
			}
			finally
			{
				myServer.Stop();
			}
		}

		[Fact]
		public void ConnectionServerReportsAHostThatRefuses()
		{
			ConnectionServer<SessionServerPaket> myServer = new ConnectionServer<SessionServerPaket>(PortLoopback + 2); // nothing listens there
			using SemaphoreSlim myDisconnected = new SemaphoreSlim(0);
			myServer.EventHostDisconnected += (theSender, theHost) => myDisconnected.Release();
			for (int i = 0; i < 200; i++) // the refusal races the sender
			{
				// Nothing listens on this port, so each send's connection is refused and must
				// raise EventHostDisconnected within five seconds.
				myServer.SendPaket(IPAddress.Loopback, SessionServerPaket.CreateEnterRequest());
				Assert.True(myDisconnected.Wait(5000), "EventHostDisconnected");
				myServer.SendPaket(IPAddress.Loopback, SessionServerPaket.CreateEnterRequest());
				myServer.KillAllConnections(); // before the new connection has its socket
			}
		}

		[Fact]
		public void ConnectionServerAcceptsAgainAfterARestart()
		{
			ConnectionServer<SessionServerPaket> myServer = new ConnectionServer<SessionServerPaket>(PortLoopback + 1);
			using SemaphoreSlim myReceived = new SemaphoreSlim(0);
			myServer.EventPaketReceived += (theSender, theArgs) => myReceived.Release();
			myServer.EventNetworkReset += (theSender) => Record("reset");
			myServer.Start();
			// A throwaway connection confirms that the first Start is listening before the restart
			// loop begins.
			Connect(PortLoopback + 1).Dispose(); // it listens
			try
			{
				for (int i = 0; i < 50; i++) // the old accept thread races the new one
				{
					// Two stop-start pairs run each round, the second stop right after a start; a
					// paket must still arrive in every round.
					myServer.Stop();
					myServer.Start();
					myServer.Stop(); // before the accept thread has its socket
					myServer.Start();
					using TcpClient myClient = Connect(PortLoopback + 1);
					myClient.GetStream().Write(SessionServerPaket.CreateEnterRequest().ToBytes());
					Assert.True(myReceived.Wait(5000), "timed out waiting for the paket after restart " + i);
				}
				// Restarting must not be reported as a network reset.
				Assert.False(Happened("reset"), "EventNetworkReset");
			}
			finally
			{
				myServer.Stop();
			}
		}

		[Fact]
		public void ConnectionServerStopsWhenItsPortIsTaken()
		{
			ConnectionServer<SessionServerPaket> myServer = new ConnectionServer<SessionServerPaket>(PortLoopback + 4);
			myServer.EventPaketReceived += (theSender, theArgs) => Record("paket " + theArgs.Paket.Command);
			// Another listener takes the port first, so the server's bind fails.
			TcpListener myOther = new TcpListener(IPAddress.Any, PortLoopback + 4);
			myOther.Start();
			myServer.Start();
			// The server must give up and report IsActive false once it cannot bind.
			WaitUntil(() => !myServer.IsActive, "IsActive false");
			myOther.Stop();
			myServer.Start(); // the port is free again
			try
			{
				using TcpClient myClient = Connect(PortLoopback + 4);
				myClient.GetStream().Write(SessionServerPaket.CreateEnterRequest().ToBytes());
				WaitUntil(() => Happened("paket EnterSession"), "the paket");
			}
			finally
			{
				myServer.Stop();
			}
		}

		[Fact]
		public void ConnectionServerGoesOnWhenAHostResetsWhileItSends()
		{
			ConnectionServer<SessionServerPaket> myServer = new ConnectionServer<SessionServerPaket>(PortLoopback + 3);
			myServer.EventPaketReceived += (theSender, theArgs) => Record("paket " + theArgs.Paket.Command);
			myServer.EventHostDisconnected += (theSender, theHost) => Record("host gone");
			myServer.Start();
			try
			{
				using TcpClient myClient = Connect(PortLoopback + 3);
				myClient.GetStream().Write(SessionServerPaket.CreateEnterRequest().ToBytes());
				WaitUntil(() => Happened("paket EnterSession"), "the paket");
				for (int i = 0; i < 32; i++) // more than the sockets' buffers: the sending thread waits in Send
					myServer.SendPaket(IPAddress.Loopback, SessionServerPaket.CreateData(true, new byte[1 << 20]));
				Thread.Sleep(500);
				// Linger on with a zero timeout makes Close send a reset instead of a normal
				// close, so the blocked send fails.
				myClient.LingerState = new LingerOption(true, 0);
				myClient.Close(); // a reset
				WaitUntil(() => Happened("host gone"), "EventHostDisconnected");

				using TcpClient myNextClient = Connect(PortLoopback + 3); // the process goes on
				myNextClient.GetStream().Write(SessionServerPaket.CreateUser(Bytes("again")).ToBytes());
				// A new client must still be served after the failed send.
				WaitUntil(() => Happened("paket User"), "the next paket");
			}
			finally
			{
				myServer.Stop();
			}
		}

		[Fact]
		public void JoiningThePeersSession()
		{
			using Peer myPeer = new Peer(itsPeerNamespace, "UserB", "chat");
			// The peer types this line before this server starts, so it is already in the owner's
			// data when this side joins, and it arrives as full data.
			myPeer.Type("before");
			SessionServer myServer = StartSessionServer();
			try
			{
				// The session and its users become known only through discovery, so the test waits
				// until the peer's session is listed.
				WaitUntil(() => myServer.GetSessions().Contains("chat"), "the peer's session");
				Assert.Contains("UserB", myServer.GetUsersInSession("chat"));
				myServer.EnterSession("chat");
				// The peer owns the session as host 0; this side joins as participant 1 and is not
				// the owner.
				WaitUntil(() => Happened("owner 0"), "EventConnectedToSessionOwner");
				Assert.False(myServer.GetIsSessionOwner());
				Assert.Equal(1, myServer.GetMySessionParticipantID());
				Assert.True(myServer.GetIsNetworkSession());
				WaitUntil(() => Happened("full before\n"), "the data typed before joining");

				myPeer.Type("after");
				// A line the owner adds after this side has joined arrives as a diff.
				WaitUntil(() => Happened("diff after\n"), "the peer's next line");
				myServer.AddData(Bytes("from A\n"));
				// AddData reaches the peer through its data event and SendToOwner through its
				// paket event, which the example prints with the "paket: " prefix.
				myServer.SendToOwner(Bytes("to the owner"));
				WaitUntil(() => myPeer.Printed("from A") && myPeer.Printed("paket: to the owner"), "the peer's output");

				myPeer.End();
				// The peer's orderly end must both close the connection to host 0 and report UserB
				// as having left.
				WaitUntil(() => Happened("disconnected 0") && Happened("left UserB"), "the peer leaving");
			}
			finally
			{
				myServer.Stop();
			}
		}

		[Fact]
		public void OwningTheSessionThatThePeerJoins()
		{
			SessionServer myServer = StartSessionServer();
			try
			{
				myServer.EnterSession("owned");
				using Peer myPeer = new Peer(itsPeerNamespace, "UserB", "owned"); // joins while the data is empty
				// The peer joins as client 1 of this owner.
				WaitUntil(() => Happened("client 1"), "EventClientConnected");
				Assert.True(myServer.GetIsSessionOwner());
				// Data added after the peer has joined must be passed on to it.
				myServer.AddData(Bytes("history\n"));
				WaitUntil(() => myPeer.Printed("history"), "the data at the peer");

				// DistributeToClient reaches only client 1 and DistributeToClients reaches every
				// client; both arrive at the peer as pakets.
				myServer.DistributeToClient(1, Bytes("to you"));
				myServer.DistributeToClients(Bytes("to all"));
				WaitUntil(() => myPeer.Printed("paket: to you") && myPeer.Printed("paket: to all"), "the user pakets at the peer");

				myServer.Stop(); // while the peer is connected: the process goes on
				// The peer stays connected to a stopped server for a second before it is ended;
				// Stop in the finally block then runs a second time.
				Thread.Sleep(1000);
				myPeer.End();
			}
			finally
			{
				myServer.Stop();
			}
		}

		[Fact]
		public void EnteringFailsWhenTheOwnerIsUnreachable()
		{
			using Peer myPeer = new Peer(itsPeerNamespace, "UserB", "remote");
			SessionServer myServer = StartSessionServer(PortConnections + 10); // the peer does not listen there
			try
			{
				WaitUntil(() => myServer.GetSessions().Contains("remote"), "the peer's session");
				// Entering a session whose owner cannot be reached leaves SessionUsable false
				// while the connection is being tried.
				myServer.EnterSession("remote");
				Assert.False(myServer.SessionUsable);
				// The failure must be reported within six seconds, and after it the session is
				// usable again.
				WaitUntil(() => Happened("failed remote"), "EventConnectedToSessionOwnerFailed", 6);
				Assert.True(myServer.SessionUsable);
				myPeer.End();
			}
			finally
			{
				myServer.Stop();
			}
		}
	}
}
