/*
 * Reads and writes one field record: a 16-bit member id, a 16-bit byte count, then that many
 * bytes, in BinaryWriter's little-endian order. A record cut short by the end of the stream throws
 * on reading.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Logger {
	class MiniPacket {
		public short MemberId;
		public UInt16 DataLength;
		public byte[] Data;

		public void Deserialize(BinaryReader br) {
			MemberId = br.ReadInt16();
			DataLength = br.ReadUInt16();
			Data = br.ReadBytes(DataLength);
			if (Data.Length != DataLength) {
				throw new SerializationException("Minipacket length field value (= "+DataLength+") and data field length (= "+Data.Length+") do not match.");
			}
		}

		public void Serialize(BinaryWriter bw) {
			bw.Write(MemberId);
			UInt16 dataLength = DataLength;
			if (Data == null) {
				bw.Write((UInt16)0);
			}
			else {
				// Writes no more bytes than Data holds, even when DataLength is larger.
				dataLength = (UInt16)Math.Min(DataLength, Data.Length);
				bw.Write(dataLength);
			}
			
			if (Data != null) {
				bw.Write(Data, 0, dataLength);
			}
		}
	}
}
