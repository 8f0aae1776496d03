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
			int myHeaderSize = myPaket.GetHeaderSize();
			myPaket.DecodeHeader(theBytes[..myHeaderSize]);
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
			Assert.True(myReader.ReadBool());
			Assert.Equal(7, myReader.ReadByte());
			Assert.Equal(new byte[] { 1, 2 }, myReader.ReadData());
			Assert.Equal(0x01020304, myReader.ReadInt());
			Assert.Equal(-(1L << 40), myReader.ReadLong());
			Assert.Equal(1.5f, myReader.ReadFloat());
			Assert.Equal(-2.25, myReader.ReadDouble());
			Assert.Equal("Grüße", myReader.ReadString());
			Assert.Equal(IPAddress.Parse("10.1.2.3"), myReader.ReadIPAddress4());
			Assert.True(myReader.HasBytesLeft());
			Assert.Equal(IPAddress.Parse("fe80::1"), myReader.ReadIPAddress6());
			Assert.False(myReader.HasBytesLeft());
		}

		[Fact]
		public void SessionInfoPaketRoundTrip()
		{
			Dictionary<byte, IPAddress> myHosts = new Dictionary<byte, IPAddress> { { 0, IPAddress.Parse("10.231.0.2") }, { 1, IPAddress.Parse("10.231.0.1") } };
			SessionServerPaket myPaket = Decode(SessionServerPaket.CreateSessionInfo("chat", myHosts, 1234567L).ToBytes());
			Assert.Equal(SessionServerPaket.ePaketCommand.SessionInfo, myPaket.Command);
			Assert.Equal("chat", myPaket.SessionName);
			Assert.Equal(1234567L, myPaket.SessionTime);
			Assert.Equal(myHosts, myPaket.Hosts);
			Assert.False(myPaket.IsDiff);
		}

		[Fact]
		public void DataUserAndEnterPaketsRoundTrip()
		{
			byte[] myData = { 5, 6, 7 };
			SessionServerPaket myDiff = Decode(SessionServerPaket.CreateData(true, myData).ToBytes());
			Assert.Equal(SessionServerPaket.ePaketCommand.DataDiff, myDiff.Command);
			Assert.True(myDiff.IsDiff);
			Assert.Equal(myData, myDiff.Data);
			Assert.Equal(3, myDiff.GetBodySize());

			SessionServerPaket myFull = Decode(SessionServerPaket.CreateData(false, myData).ToBytes());
			Assert.Equal(SessionServerPaket.ePaketCommand.DataFull, myFull.Command);
			Assert.False(myFull.IsDiff);
			Assert.Equal(myData, myFull.Data);

			SessionServerPaket myUser = Decode(SessionServerPaket.CreateUser(myData).ToBytes());
			Assert.Equal(SessionServerPaket.ePaketCommand.User, myUser.Command);
			Assert.Equal(myData, myUser.Data);

			byte[] myEnterBytes = SessionServerPaket.CreateEnterRequest().ToBytes();
			Assert.Equal(new SessionServerPaket().GetHeaderSize(), myEnterBytes.Length);
			SessionServerPaket myEnter = Decode(myEnterBytes);
			Assert.Equal(SessionServerPaket.ePaketCommand.EnterSession, myEnter.Command);
			Assert.Equal(0, myEnter.GetBodySize());
		}
	}
}
