using System;
using System.Collections.Generic;
using System.IO;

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
					// The cast keeps the low 16 bits. For example, 70000 bytes are recorded, and
					// written, as 4464.
					mp.DataLength = (UInt16)mp.Data.Length;
					mp.MemberId = key;
					mp.Serialize(bw);
				}
			}
    }

	}
}
