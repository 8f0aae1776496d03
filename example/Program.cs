// LAN chat on SessionServer: Example <user name> <session name>
// Each line read from standard input is added to the session's shared data.
using System;
using System.Text;
using System.Threading;
using DORRATEC.Network;

/// <summary>
/// Both ports must match on every peer. Discovery and connections use separate ports, so the two
/// must differ.
/// </summary>
class Program
{
	const int itsPortDiscovery = 32100;
	const int itsPortConnections = 32101;

	static void Main(string[] theArgs)
	{
		SessionServer myServer = new SessionServer(itsPortDiscovery, itsPortConnections, 1024);
		myServer.UserName = theArgs[0];
		myServer.EventReceivedData += (theSender, theData) => Console.Write(Encoding.UTF8.GetString(theData.Data ?? new byte[0])); // an empty store arrives as null
		myServer.EventReceivedPaket += (theSender, thePaket) => Console.WriteLine("paket: " + Encoding.UTF8.GetString(thePaket.Data));
		myServer.EventUserJoinedSession += (theSender, theUser) => Console.WriteLine("joined: " + theUser);
		myServer.EventUserLeftSession += (theSender, theUser) => Console.WriteLine("left: " + theUser);
		myServer.Start();
		// If no neighbour in the named session has been seen by then, EnterSession creates the
		// session locally instead of joining.
		Thread.Sleep(2000); //wait for the neighbours' answers
		myServer.EnterSession(theArgs[1]);

		string myLine;
		while ((myLine = Console.ReadLine()) != null)
			myServer.AddData(Encoding.UTF8.GetBytes(myLine + "\n"));
		myServer.Stop();
	}
}
