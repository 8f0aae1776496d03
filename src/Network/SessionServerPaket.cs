using System;
using System.Net;
using System.Collections.Generic;

namespace DORRATEC.Network {
	#region Schnittstellen
	/// <summary>
	/// Schnittstelle für ein Netzwerkdatenpaket.
	/// </summary>
	public interface IPaket {
		/// <summary>
		/// In ein Byte-Array serialisieren.
		/// </summary>
		/// <returns>Byte-Array des Paket im Protokollformat.</returns>
		byte[] ToBytes();
		
		/// <summary>
		/// Groesse des Paket-Header.
		/// </summary>
		/// <returns>Header Groesse in Bytes.</returns>
		int GetHeaderSize();
		
		/// <summary>
		/// Groesse des Paket-Koerpers.
		/// </summary>
		/// <returns>Koerper Groesse in Bytes.</returns>
		int GetBodySize();
		
		/// <summary>
		/// Header de-serialisieren.
		/// </summary>
		/// <param name="theData">Byte-Array mit dem Header.</param>
		void DecodeHeader(byte[] theData);
		
		/// <summary>
		/// Koerper de-serialisieren.
		/// </summary>
		/// <param name="theData">Byte-Array mit dem Koerper.</param>
		void DecodeBody(byte[] theData);
		
	}
	#endregion
	
	/// <summary>
	/// Packet exchanged with the session server: a header of version, command and body size, then a
	/// body whose layout depends on the command.
	/// </summary>
	internal class SessionServerPaket : IPaket {
		#region Enums und Konstanten
		/// <summary>
		/// Art des Paket.
		/// </summary>
		public enum ePaketCommand {
			/// <summary>
			/// Keep-Alive.
			/// </summary>
			KeepAlive = 0,
			/// <summary>
			/// Anmeldung als Spieler.
			/// </summary>
			EnterSession,
			/// <summary>
			/// Vollstaendiges Sitzungs-Spiegelbild.
			/// </summary>
			SessionInfo,
			/// <summary>
			/// Vollstaendiges Sitzungs-Datenpaket.
			/// </summary>
			DataFull,
			/// <summary>
			/// Differenzielles Sitzungs-Datenpaket.
			/// </summary>
			DataDiff,
			/// <summary>
			/// Spieler-Datenpaket.
			/// </summary>
			User
		}
		#endregion
		#region Felder
		/// <summary>
		/// Written as the first header byte; DecodeHeader replaces it with the received value
		/// without checking it.
		/// </summary>
		private byte itsVersion = 1;
		private byte itsCommand;
		/// <summary>
		/// On incoming packets this is the size read by DecodeHeader; for outgoing ones ToBytes
		/// recomputes it from itsData, so a factory value never reaches the wire.
		/// </summary>
		private int itsBodySize;
		private Dictionary<byte, IPAddress> itsSessionHosts = new Dictionary<byte, IPAddress>();
		private string itsSessionName = "";
		private long itsSessionTime;
		private byte[] itsData;
		#endregion
		#region Nutzung
		/// <summary>
		/// Gibt Paket als Byte-Array im Protokollformat zurueck.
		/// </summary>
		/// <returns>Byte-Array des Paket in Netzwerkdarstellung.</returns>
		public byte[] ToBytes() {
			if (itsData == null) {
				itsBodySize = 0;
			} else {
				itsBodySize = itsData.Length;
			}
			
			NetworkDataConverter lConverter = new NetworkDataConverter();
			
			lConverter.Add(itsVersion);
			lConverter.Add(itsCommand);
			lConverter.Add(itsBodySize);

			byte[] lTmp = lConverter.GetBytes();
			
			if (itsBodySize > 0) {
				// Header followed by body, e.g. a 10-byte body gives 6 + 10 = 16 bytes.
				byte[] lRet = new byte[lTmp.Length + itsData.Length];
				Buffer.BlockCopy(lTmp, 0, lRet, 0, lTmp.Length);
				Buffer.BlockCopy(itsData, 0, lRet, lTmp.Length, itsData.Length);
				return lRet;
			}
			return lTmp;
		}
		
		/// <summary>
		/// Groesse des Paket Header.
		/// </summary>
		public int GetHeaderSize() {
			// Must match what ToBytes writes: one byte version, one byte command, int body size (1
			// + 1 + 4).
			return 6;
		}
		
		/// <summary>
		/// Groesse des Paket-Koerpers.
		/// </summary>
		public int GetBodySize() {
			return itsBodySize;
		}
		
		/// <summary>
		/// Header de-serialisieren.
		/// </summary>
		/// <param name="theData">Byte-Array mit dem Header.</param>
		public void DecodeHeader(byte[] theData) {
			// Must run before DecodeBody, which picks the body layout from the command read here.
			NetworkDataConverter lConverter = new NetworkDataConverter(theData);
			itsVersion = lConverter.ReadByte();
			itsCommand = lConverter.ReadByte();
			itsBodySize = lConverter.ReadInt();
		}
		
		/// <summary>
		/// Body de-serialisieren.
		/// </summary>
		/// <param name="theData">Byte-Array mit dem Body.</param>
		public void DecodeBody(byte[] theData) {
			NetworkDataConverter lConverter = new NetworkDataConverter(theData);
			// KeepAlive, EnterSession and command values outside the enum leave the packet
			// unchanged.
			switch (Command) {
				case ePaketCommand.SessionInfo:
					// Read order must match CreateSessionInfo: name, time, host count, then index
					// and IPv4 address pairs. Data is not set for this command.
					itsSessionName = lConverter.ReadString();
					itsSessionTime = lConverter.ReadLong();
					byte lHostCount = lConverter.ReadByte();
					// A new dictionary, so decoding again does not merge hosts; a repeated index
					// keeps the last address.
					itsSessionHosts = new Dictionary<byte, IPAddress>();
					for (int i = 0; i < lHostCount; i++) {
						byte lIdx = lConverter.ReadByte();
						IPAddress lHost = lConverter.ReadIPAddress4();
						itsSessionHosts[lIdx] = lHost;
					}
					break;
				case ePaketCommand.DataFull:
				case ePaketCommand.DataDiff:
				case ePaketCommand.User:
					// The received array itself is kept, not copied.
					itsData = theData;
					break;
			}
		}
		
		#endregion
		#region Eigenschaften
		/// <summary>
		/// Auftrag des Paket.
		/// </summary>
		/// <see cref="ePaketCommand"/>
		public ePaketCommand Command {
			get {
				// Any received byte is cast, so values outside the enum can appear.
				return (ePaketCommand)itsCommand;
			}
		}
		
		/// <summary>
		/// Adressen der anderen Spieler in der Sitzung (Näherungsweise an Peer2Peer).
		/// </summary>
		public Dictionary<byte, IPAddress> Hosts {
			get {
				return itsSessionHosts;
			}
		}
		
		/// <summary>
		/// String Bezeichnung der Sitzung.
		/// </summary>
		public string SessionName {
			get {
				return itsSessionName;
			}
		}
		
		/// <summary>
		/// Aktuelle Version der Sitzungsdaten.
		/// </summary>
		public long SessionTime {
			get {
				return itsSessionTime;
			}
		}
		
		/// <summary>
		/// Gibt an, ob es sich um ein Differenzpaket (das Update der Sitzungsdaten ist) handelt.
		/// </summary>
		public bool IsDiff {
			get {
				if (Command == ePaketCommand.DataDiff) {
					return true;
				}
				return false;
			}
		}
		
		/// <summary>
		/// Aktuelle oder differentielle (wenn <see cref="IsDiff"/> TRUE gilt) Sitzungsdaten.
		/// </summary>
		public byte[] Data {
			get {
				return itsData;
			}
		}
		#endregion
		#region Factories
		/// <summary>
		/// Paket zur Anmeldung als <see cref="ePaketCommand.EnterSession">eingehende Verbindung.</see>
		/// </summary>
		/// <returns>Paket zur Uebertragung an den Server.</returns>
		public static SessionServerPaket CreateEnterRequest() {
			return new SessionServerPaket {
				itsCommand = (byte)ePaketCommand.EnterSession,
				itsBodySize = 0
			};
		}
		
		/// <summary>
		/// Paket für eine aktuelle <see cref="ePaketCommand.SessionInfo">Sitzungsübersicht</see>.
		/// </summary>
		/// <param name="theSessionName">String Sitzungsname</param>
		/// <param name="theHosts">Aktuelle Sitzungsteilnehmer.</param>
		/// <param name="theSessionTime">Zeitstempel des Sitzungsstartes.</param>
		/// <returns>Paket zur Uebertragung.</returns>
		public static SessionServerPaket CreateSessionInfo(string theSessionName, Dictionary<byte, IPAddress> theHosts, long theSessionTime) {
			var lConverter = new NetworkDataConverter();
			lConverter.Add(theSessionName);
			lConverter.Add(theSessionTime);
			// Keys are bytes, allowing up to 256 entries, while the count is sent as one byte (0
			// to 255).
			lConverter.Add((byte)theHosts.Count);
			foreach (byte lIdx in theHosts.Keys) {
				lConverter.Add(lIdx);
				lConverter.Add(theHosts[lIdx]);
			}
			// The caller's dictionary is kept, so later changes to it show through Hosts.
			var lRet = new SessionServerPaket {
				itsCommand = (byte)ePaketCommand.SessionInfo,
				itsSessionHosts = theHosts,
				itsSessionName = theSessionName,
				itsSessionTime = theSessionTime,
				itsData = lConverter.GetBytes()
			};
			lRet.itsBodySize = lRet.itsData.Length;
			return lRet;
		}
		
		/// <summary>
		/// Paket zur Uebertragung von <see cref="ePaketCommand.DataFull">Sitzungsdaten</see> oder
		/// <see cref="ePaketCommand.DataDiff">Sitzungsdaten-Abweichung</see>
		/// </summary>
		/// <param name="theIsDiff">Abweichung? (sonst Sitzungsabbild).</param>
		/// <param name="theData">Daten.</param>
		/// <returns>Paket zur Uebertragung.</returns>
		public static SessionServerPaket CreateData(bool theIsDiff, byte[] theData) {
			var lRet = new SessionServerPaket();
			if (theIsDiff) {
				lRet.itsCommand = (byte)ePaketCommand.DataDiff;
			} else {
				lRet.itsCommand = (byte)ePaketCommand.DataFull;
			}
			lRet.itsData = theData;
			// Replaced by ToBytes; GetBodySize returns 0 until then.
			lRet.itsBodySize = 0;
			return lRet;
		}
		
		/// <summary>
		/// Paket zur Uebertragung von <see cref="ePaketCommand.User">User spezifischen Daten</see>.
		/// </summary>
		/// <param name="theData">Byte-Array der Daten.</param>
		/// <returns>Paket zur Uebertragung.</returns>
		public static SessionServerPaket CreateUser(byte[] theData) {
			// As in CreateData, the body size is only set by ToBytes.
			return new SessionServerPaket {
				itsCommand = (byte)ePaketCommand.User,
				itsData = theData,
				itsBodySize = 0
			};
		}
		#endregion
	}
}
