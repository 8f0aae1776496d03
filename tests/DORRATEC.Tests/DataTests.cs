/*
 * Checks that values and pakets survive a byte round trip. A NetworkDataConverter writes a
 * sequence of values and is then read back in the same order, both by a second converter built on
 * its bytes and by the writer itself. Each SessionServerPaket factory's output goes through
 * ToBytes and then the shared Decode helper. NetworkTests also uses Decode to read answers taken
 * off a raw socket.
 */
using System.Collections.Generic;
using System.Net;
using DORRATEC.Network;
using Xunit;

namespace DORRATEC.Tests
{
	public class DataTests
	{
		// A paket as Client<T> reads it: the header first, then the body.
		internal static SessionServerPaket Decode(byte[] theBytes)
		{
			SessionServerPaket myPaket = new SessionServerPaket();
			// The header size is asked of a blank paket, so it is a fixed length that does not
			// depend on content; the body is whatever bytes follow it.
			int myHeaderSize = myPaket.GetHeaderSize();
			myPaket.DecodeHeader(theBytes[..myHeaderSize]);
			// A header-only paket such as the enter request reports a body size of zero, so the
			// body step is skipped.
			if (myPaket.GetBodySize() > 0)
				myPaket.DecodeBody(theBytes[myHeaderSize..]);
			return myPaket;
		}

		[Fact]
		public void ConverterReadsBackEveryValueInOrder()
		{
			NetworkDataConverter myWriter = new NetworkDataConverter();
			myWriter.Add(true);
			myWriter.Add((byte)7);
			myWriter.Add(new byte[] { 1, 2 });
			// The assertion below expects this int at offset 8: one bool byte and one byte come
			// first, so the two-byte data block must occupy six bytes in all.
			myWriter.Add(0x01020304);
			myWriter.Add(-(1L << 40));
			myWriter.Add(1.5f);
			myWriter.Add(-2.25);
			myWriter.Add("Grüße");
			myWriter.Add(IPAddress.Parse("10.1.2.3"));
			myWriter.Add(IPAddress.Parse("fe80::1"));
			byte[] myBytes = myWriter.GetBytes();
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, myBytes[8..12]); // network byte order

			NetworkDataConverter myReader = new NetworkDataConverter(myBytes);
			foreach (NetworkDataConverter myConverter in new[] { myReader, myReader, myWriter }) // the reader twice; the writer reads what was added
			{
				// The values carry no type tags that the test relies on, so they must be read with
				// the same types and in the same order as they were written.
				Assert.True(myConverter.ReadBool());
				Assert.Equal(7, myConverter.ReadByte());
				Assert.Equal(new byte[] { 1, 2 }, myConverter.ReadData());
				Assert.Equal(0x01020304, myConverter.ReadInt());
				Assert.Equal(-(1L << 40), myConverter.ReadLong());
				Assert.Equal(1.5f, myConverter.ReadFloat());
				Assert.Equal(-2.25, myConverter.ReadDouble());
				Assert.Equal("Grüße", myConverter.ReadString());
				Assert.Equal(IPAddress.Parse("10.1.2.3"), myConverter.ReadIPAddress4());
				// HasBytesLeft is still true before the IPv6 address and false after it, so the
				// read position ends exactly at the end of the written bytes.
				Assert.True(myConverter.HasBytesLeft());
				Assert.Equal(IPAddress.Parse("fe80::1"), myConverter.ReadIPAddress6());
				Assert.False(myConverter.HasBytesLeft());
				myConverter.ResetToStart(); // the next pass reads from the start
			}
		}

		[Fact]
		public void SessionInfoPaketRoundTrip()
		{
			Dictionary<byte, IPAddress> myHosts = new Dictionary<byte, IPAddress> { { 0, IPAddress.Parse("10.231.0.2") }, { 1, IPAddress.Parse("10.231.0.1") } };
			// The checks run on the decoded copy, not on the created object, so name, hosts and
			// time must all survive the bytes.
			SessionServerPaket myPaket = Decode(SessionServerPaket.CreateSessionInfo("chat", myHosts, 1234567L).ToBytes());
			Assert.Equal(SessionServerPaket.ePaketCommand.SessionInfo, myPaket.Command);
			Assert.Equal("chat", myPaket.SessionName);
			Assert.Equal(1234567L, myPaket.SessionTime);
			// xUnit compares dictionaries by keys and values, so host IDs 0 and 1 must map back to
			// the same addresses.
			Assert.Equal(myHosts, myPaket.Hosts);
			Assert.False(myPaket.IsDiff);
		}

		[Fact]
		public void DataUserAndEnterPaketsRoundTrip()
		{
			byte[] myData = { 5, 6, 7 };
			// The first argument of CreateData selects the command: true gives DataDiff and false
			// gives DataFull, and IsDiff follows it.
			SessionServerPaket myDiff = Decode(SessionServerPaket.CreateData(true, myData).ToBytes());
			Assert.Equal(SessionServerPaket.ePaketCommand.DataDiff, myDiff.Command);
			Assert.True(myDiff.IsDiff);
			Assert.Equal(myData, myDiff.Data);
			// The body size equals the three data bytes, so a data paket's body is just the data.
			Assert.Equal(3, myDiff.GetBodySize());

			SessionServerPaket myFull = Decode(SessionServerPaket.CreateData(false, myData).ToBytes());
			Assert.Equal(SessionServerPaket.ePaketCommand.DataFull, myFull.Command);
			Assert.False(myFull.IsDiff);
			Assert.Equal(myData, myFull.Data);

			SessionServerPaket myUser = Decode(SessionServerPaket.CreateUser(myData).ToBytes());
			Assert.Equal(SessionServerPaket.ePaketCommand.User, myUser.Command);
			Assert.Equal(myData, myUser.Data);

			byte[] myEnterBytes = SessionServerPaket.CreateEnterRequest().ToBytes();
			// The enter request is exactly one header long and carries nothing beyond its command.
			Assert.Equal(new SessionServerPaket().GetHeaderSize(), myEnterBytes.Length);
			SessionServerPaket myEnter = Decode(myEnterBytes);
			Assert.Equal(SessionServerPaket.ePaketCommand.EnterSession, myEnter.Command);
			Assert.Equal(0, myEnter.GetBodySize());
		}
	}
}
