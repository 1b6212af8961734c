using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Logger {
	/// <summary>
	/// A set of id-tagged byte arrays, written as consecutive MiniPacket records with no count or
	/// terminator.
	/// </summary>
	public class GenericPacket {
		public Dictionary<short, byte[]> Members;
		
		public GenericPacket() {
			Members = new Dictionary<short, byte[]>();
		}

    public static GenericPacket Deserialize(BinaryReader br)
    {
			GenericPacket gp = new GenericPacket();
			MiniPacket mp = new MiniPacket();
			// Reads records until the stream ends, whatever the reader's encoding. A repeated
			// member id makes Dictionary.Add throw.
			while (br.BaseStream.Position < br.BaseStream.Length) {
				mp.Deserialize(br);
				gp.Members.Add(mp.MemberId, mp.Data);
			}
			return gp;
    }

    public void Serialize(BinaryWriter bw)
    {
			MiniPacket mp = new MiniPacket();
			foreach (short key in Members.Keys)
			{
				Members.TryGetValue(key, out mp.Data);
				// Members with null data are omitted, so they read back as absent.
				if (mp.Data != null)
				{
					// The 16-bit length field holds at most 65535 bytes.
					if (mp.Data.Length > UInt16.MaxValue) {
						throw new SerializationException("GenericPacket member " + key + " is too long (" + mp.Data.Length + " bytes).");
					}
					mp.DataLength = (UInt16)mp.Data.Length;
					mp.MemberId = key;
					mp.Serialize(bw);
				}
			}
    }

	}
}
