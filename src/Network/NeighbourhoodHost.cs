/*
 * Holds one neighbour's address, its last status text and the watchdog time of its last message;
 * the discovery updates these in place.
 */
using System.Net;

namespace DORRATEC.Network
{
    public class NeighbourhoodHost
    {
        public readonly IPAddress Remote;
        public float LastActivity = 0.0f;
        public string Message = "";

        public NeighbourhoodHost(IPAddress theRemote, string theMessage, float theCurrentTime)
		{
			Remote = theRemote;
            Message = theMessage;
			LastActivity = theCurrentTime;
		}
    }
}
