/*
 * Serializes values into a growing byte list and reads them back through one cursor. Integers and
 * floating values are stored big-endian. Byte arrays and strings carry a four-byte length prefix.
 * Addresses are stored as raw bytes with no prefix, so the reader must call the matching Read
 * method for each field, in the order the fields were added. Add always appends at the end, while
 * reads move the cursor forward on their own, apart from writes.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace DORRATEC.Network{

/// <summary>
/// Each Add overload pairs with a Read method, and callers rely on writes and reads mirroring each
/// other field by field.
/// </summary>
public abstract class DataConverter{
	public abstract void Add(bool theBool);
	public abstract void Add(byte theNumber);
	public abstract void Add(byte[] theData);
	public abstract void Add(Int16 theNumber);
	public abstract void Add(Int32 theNumber);
	public abstract void Add(Int64 theNumber);
	public abstract void Add(Double theNumber);
	public abstract void Add(float theNumber);
	public abstract void Add(string theString);
	public abstract void Add(IPAddress theAddress);
	public abstract void ResetToStart();
	public abstract bool ReadBool();
	public abstract byte ReadByte();
	public abstract byte[] ReadData();
	public abstract int ReadInt();
	public abstract long ReadLong();
	public abstract string ReadString();
	public abstract float ReadFloat();
	public abstract double ReadDouble();
	public abstract IPAddress ReadIPAddress4();
	public abstract IPAddress ReadIPAddress6();
	public abstract byte[] GetBytes();
	public abstract bool HasBytesLeft();
	public abstract long GetByteIndex();
}

public class NetworkDataConverter : DataConverter{
	/// <summary>
	/// Holds every byte written, and bytes passed to the constructor.
	/// </summary>
	private List<byte> itsData;
	/// <summary>
	/// Read cursor into itsData; it starts at zero and Add never moves it.
	/// </summary>
	private int itsIndex;

	public override void Add(bool theBool){
		// A bool takes one byte, either 1 or 0; ReadBool reads any nonzero byte as true.
		if (theBool == true){
			itsData.Add(1);
		} else {
			itsData.Add(0);
		}
	}

	public override void Add(byte theNumber){
		itsData.Add(theNumber);
	}

	public override void Add(byte[] theData){
		// The length prefix goes through the Int32 overload, so an empty array takes exactly four
		// zero bytes.
		Add(theData.Length);
		itsData.AddRange(theData);
	}

	public override void Add(Int16 theNumber){
		// HostToNetworkOrder followed by GetBytes gives big-endian bytes on any host; for example
		// the Int32 value 1 becomes 00 00 00 01.
		itsData.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(theNumber)));
	}

	public override void Add(Int32 theNumber){
		itsData.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(theNumber)));
	}

	public override void Add(Int64 theNumber){
		itsData.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(theNumber)));
	}

	public override void Add(Double theNumber){
		itsData.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(BitConverter.DoubleToInt64Bits(theNumber))));
	}

	public override void Add(float theNumber){
		// The float is widened to double and stored as eight bytes, which ReadFloat reads back and
		// narrows.
		itsData.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(BitConverter.DoubleToInt64Bits(theNumber))));
	}

	public override void Add(string theString){
		// Capping at 2^30 - 1 characters keeps the UTF-16 byte count, at two bytes per character,
		// at most 2,147,483,646, which still fits the Int32 prefix.
		if (theString.Length > (1024 * 1024 * 1024 - 1)){
			theString = theString.Substring(0, (1024 * 1024 * 1024 - 1));
		}
		byte[] vStringBytes = System.Text.Encoding.BigEndianUnicode.GetBytes(theString);
		// The prefix counts bytes, not characters: "ab" writes 00 00 00 04 and then four bytes.
		Add(vStringBytes.Length);
		itsData.AddRange(vStringBytes);
	}

	public override void Add(IPAddress theAddress){
		// GetAddressBytes yields 4 bytes for IPv4 and 16 for IPv6, with no marker, so the reader
		// must pick ReadIPAddress4 or ReadIPAddress6.
		itsData.AddRange(theAddress.GetAddressBytes());
	}

	public override void ResetToStart(){
		itsIndex = 0;
	}

	public override bool ReadBool(){
		byte vByte = itsData[itsIndex];
		itsIndex++;
		if (vByte == 0){
			return false;
		} else {
			return true;
		}
	}

	public override byte ReadByte(){
		byte vByte = itsData[itsIndex];
		itsIndex++;
		return vByte;
	}

	public override byte[] ReadData(){
		// Reads the prefix that Add(byte[]) wrote, then copies that many bytes; a length beyond
		// the remaining data makes CopyTo throw.
		int vLength = ReadInt();
		byte[] vArr = new byte[vLength];
		itsData.CopyTo(itsIndex, vArr, 0, vLength);
		itsIndex += vLength;
		return vArr;
	}

	public override int ReadInt(){
		// GetRange throws if fewer than four bytes remain, before itsIndex is advanced.
		int vInt = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(itsData.GetRange(itsIndex, 4).ToArray(), 0));
		itsIndex += 4;
		return vInt;
	}

	public override long ReadLong(){
		long vLong = IPAddress.NetworkToHostOrder(BitConverter.ToInt64(itsData.GetRange(itsIndex, 8).ToArray(), 0));
		itsIndex += 8;
		return vLong;
	}

	public override string ReadString(){
		int vLength = ReadInt();
		string vString = System.Text.Encoding.BigEndianUnicode.GetString(itsData.GetRange(itsIndex, vLength).ToArray());
		itsIndex += vLength;
		return vString;
	}

	public override float ReadFloat(){
		double vFloat = BitConverter.Int64BitsToDouble(IPAddress.NetworkToHostOrder(BitConverter.ToInt64(itsData.GetRange(itsIndex, 8).ToArray(), 0)));
		itsIndex += 8;
		return (float)vFloat;
	}

	public override double ReadDouble(){
		double vDouble = BitConverter.Int64BitsToDouble(IPAddress.NetworkToHostOrder(BitConverter.ToInt64(itsData.GetRange(itsIndex, 8).ToArray(), 0)));
		itsIndex += 8;
		return vDouble;
	}

	public override IPAddress ReadIPAddress4(){
		IPAddress vAddress = new IPAddress(new byte[]{itsData[itsIndex], itsData[itsIndex + 1], itsData[itsIndex + 2], itsData[itsIndex + 3]});
		itsIndex += 4;
		return vAddress;
	}

	public override IPAddress ReadIPAddress6(){
		IPAddress vAddress = new IPAddress(new byte[]{
			itsData[itsIndex], itsData[itsIndex + 1], itsData[itsIndex + 2], itsData[itsIndex + 3],
			itsData[itsIndex + 4], itsData[itsIndex + 5], itsData[itsIndex + 6], itsData[itsIndex + 7],
			itsData[itsIndex + 8], itsData[itsIndex + 9], itsData[itsIndex + 10], itsData[itsIndex + 11],
			itsData[itsIndex + 12], itsData[itsIndex + 13], itsData[itsIndex + 14], itsData[itsIndex + 15]
		});
		itsIndex += 16;
		return vAddress;
	}

	public NetworkDataConverter(){
		itsData = new List<byte>();
	}

	public NetworkDataConverter(byte[] theBytes){
		// Copies the given bytes, and the cursor starts at the first of them.
		itsData = new List<byte>(theBytes);
	}

	public override byte[] GetBytes(){
		return itsData.ToArray();
	}

	public override bool HasBytesLeft(){
		// True while the cursor has not yet passed the last byte.
		return itsIndex < itsData.Count;
	}

	public override long GetByteIndex(){
		return itsIndex;
	}
}

}
