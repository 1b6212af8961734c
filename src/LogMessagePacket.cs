/*
 * Holds one log message as raw byte fields and exposes them through typed properties that encode
 * or decode on every access, so the field dictionary is the only per-message state. Senders get a
 * packet from CreatePacketForSending, fill in the remaining properties and call Serialize; the
 * server turns received bytes back into a packet with Deserialize. A field that was never set
 * reads as 0, -1 or null depending on its type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Logger
{
	/// <summary>
	/// A log message stored as a GenericPacket keyed by LogPacketVariable values and wrapped in
	/// a TpktPacket for transport. Fields never set are absent rather than defaulted.
	/// </summary>
	public class LogMessagePacket
	{
		protected static readonly DateTime unixZeroDateTime = new DateTime(1970, 1, 1);
		protected static readonly short version = 1; // for use in future
		/// <summary>
		/// Shared by every packet in the process; Interlocked.Increment wraps it to negative after
		/// int.MaxValue.
		/// </summary>
		protected static volatile int nextSequenceNumber = 0;

		protected GenericPacket gp;

		//////////////////////////////
		#region Properties

		public MessageContentType ContentType {
			get { return (MessageContentType)GetByte((short)LogPacketVariable.ContentType); }
			set { SetByte((short)LogPacketVariable.ContentType, (byte)value); }
		}

		public MessageLevel Level
		{
			get { return (MessageLevel)GetByte((short)LogPacketVariable.Level); }
			set { SetByte((short)LogPacketVariable.Level, (byte)value); }
		}

		public int SequenceNumber
		{
			get { return GetInt32((short)LogPacketVariable.SequenceNumber); }
			set { SetInt32((short)LogPacketVariable.SequenceNumber, value); }
		}

		public int SessionId
		{
			get { return GetInt32((short)LogPacketVariable.SessionId); }
			set { SetInt32((short)LogPacketVariable.SessionId, value); }
		}

		public string Source
		{
			get { return GetString((short)LogPacketVariable.Source); }
			set { SetString((short)LogPacketVariable.Source, value); }
		}

		public string Text
		{
			get { return GetString((short)LogPacketVariable.Text); }
			set { SetString((short)LogPacketVariable.Text, value); }
		}

		public long TimeStamp
		{
			get { return GetInt64((short)LogPacketVariable.TimeStamp); }
			set { SetInt64((short)LogPacketVariable.TimeStamp, value); }
		}

		public bool Trace
		{
			// Any non-zero byte reads as true.
			get { return GetByte((short)LogPacketVariable.Trace) != 0; }
			set { SetByte((short)LogPacketVariable.Trace, (byte)(value ? 1 : 0)); }
		}

		public string UserName
		{
			get { return GetString((short)LogPacketVariable.UserName); }
			set { SetString((short)LogPacketVariable.UserName, value); }
		}

		#endregion Properties

		//////////////////////////////
		#region Property retrieval methods
		//////////////////////////////

		protected byte GetByte(short key)
		{
			byte[] retvalBytes = null;
			gp.Members.TryGetValue(key, out retvalBytes);
			// A missing field, or one stored as null, reads as 0; a zero-length array would throw
			// IndexOutOfRangeException.
			if (retvalBytes == null) return 0;
			return retvalBytes[0];
		}

		protected int GetInt32(short key) {
			byte[] retvalBytes = null;
			gp.Members.TryGetValue(key, out retvalBytes);
			// -1 for a missing field, which cannot be told apart from a stored -1. Bytes follow
			// BitConverter's machine order, so 1 is 01 00 00 00 on little-endian hardware.
			if (retvalBytes == null) return -1;
			return BitConverter.ToInt32(retvalBytes, 0);
		}

		protected long GetInt64(short key) {
			byte[] retvalBytes = null;
			gp.Members.TryGetValue(key, out retvalBytes);
			if (retvalBytes == null) return -1;
			return BitConverter.ToInt64(retvalBytes, 0);
		}

		protected string GetString(short key) {
			byte[] retvalBytes = null;
			gp.Members.TryGetValue(key, out retvalBytes);
			if (retvalBytes == null) return null;
			return Encoding.UTF8.GetString(retvalBytes);
		}
		#endregion Property retrieval methods

		#region Property setting methods

		protected void SetByte(short key, byte b)
		{
			// Remove comes first because Dictionary.Add throws on an existing key; together they
			// replace the field.
			gp.Members.Remove(key);
			gp.Members.Add(key, new byte[]{b});
		}

		protected void SetInt32(short key, int i) {
			gp.Members.Remove(key);
			gp.Members.Add(key, BitConverter.GetBytes(i));
		}

		protected void SetInt64(short key, long i) {
			gp.Members.Remove(key);
			gp.Members.Add(key, BitConverter.GetBytes(i));
		}

		protected void SetString(short key, string s) {
			gp.Members.Remove(key);
			byte[] bytes = null;
			if (s != null) {
				bytes = Encoding.UTF8.GetBytes(s);
			}
			// A null string is stored as a null entry, which GenericPacket.Serialize skips, so the
			// receiver sees the field as absent and reads null; "" becomes a zero-length field and
			// reads back as "".
			gp.Members.Add(key, bytes);
		}

		#endregion Property setting methods

		//////////////////////////////
		#region Static instantiation methods
		//////////////////////////////

		private LogMessagePacket() {
			gp = new GenericPacket();
		}

		public static LogMessagePacket CreatePacketForSending() {
			LogMessagePacket lmp = new LogMessagePacket();
			// The first packet in a process gets 0, the next 1, and so on.
			// Interlocked keeps threads that log at once from getting the same number.
#pragma warning disable 420
			lmp.SequenceNumber = Interlocked.Increment(ref nextSequenceNumber) - 1;
#pragma warning restore 420
			lmp.TimeStamp = CurrentUnixMilliseconds();
			return lmp;
		}

		/// <summary>
		/// Copies keys and array references, not array contents; because every setter stores a new
		/// array, setting a property on the copy leaves the source unchanged.
		/// </summary>
		internal static LogMessagePacket CreatePacketFrom(GenericPacket gp)
		{
			LogMessagePacket nlmp = new LogMessagePacket();
			Dictionary<short, byte[]>.Enumerator dictionaryEnumerator = gp.Members.GetEnumerator();
			while (dictionaryEnumerator.MoveNext())
			{
				nlmp.gp.Members.Add(dictionaryEnumerator.Current.Key, dictionaryEnumerator.Current.Value);
			}
			return nlmp;
		}

		public static LogMessagePacket CreatePacketFrom(LogMessagePacket lmp)
		{
			return CreatePacketFrom(lmp.gp);
		}

		/// <summary>
		/// Any exception from unwrapping the frame or parsing the records reaches the caller, and
		/// LoggerServer counts it as a failed deserialization.
		/// </summary>
		public static LogMessagePacket Deserialize(byte[] array) {
			LogMessagePacket lmp = new LogMessagePacket();
			TpktPacket tpkt = new TpktPacket();
			tpkt.Deserialize(array);
			MemoryStream ms = new MemoryStream(tpkt.DataSegment, false);
			BinaryReader br = new BinaryReader(ms, Encoding.ASCII);
			lmp.gp = GenericPacket.Deserialize(br);
			br.Close();
			ms.Close();
			return lmp;
		}

		/// <summary>
		/// Records are gathered in memory and set as the frame's data segment before PacketLength
		/// is read to size the output array; the framed bytes reach stream in a single Write, with
		/// no flush of stream.
		/// </summary>
		public void Serialize(BinaryWriter stream) {
			TpktPacket tpkt = new TpktPacket();
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			gp.Serialize(bw);

			bw.Flush();
			ms.Flush();
			tpkt.DataSegment = ms.ToArray();
			byte[] array = new byte[tpkt.PacketLength];
			tpkt.Serialize(array);
			stream.Write(array);
		}
		#endregion Instantiation methods

		#region Timestamp methods
		public static long CurrentUnixMilliseconds() {
			// Uses local time, not UTC. 1 second after the epoch gives 1000.
			return (DateTime.Now.Ticks - unixZeroDateTime.Ticks) / TimeSpan.TicksPerMillisecond;
		}

		/// <summary>
		/// Inverse of CurrentUnixMilliseconds: 1000 gives one second past the epoch, as a
		/// local-time value with DateTimeKind.Unspecified.
		/// </summary>
		public static DateTime DateTimeFromUnixMilliseconds(long ms) {
			return new DateTime(ms * TimeSpan.TicksPerMillisecond + unixZeroDateTime.Ticks);
		}
		#endregion Timestamp methods

		#region Object method overrides

		/// <summary>
		/// Only Level and Text are printed, in ascending field-id order, each followed by " |". For
		/// example, "|Error |disk full |", as Level sorts before Text.
		/// </summary>
		public override string ToString() {
			// Keys are sorted so the output order follows field ids, not dictionary order.
			short[] keys = new short[gp.Members.Keys.Count];
			gp.Members.Keys.CopyTo(keys, 0);
			Array.Sort(keys);
			string result = "|";
			foreach (short key in keys) {
				bool consumed = true;
				switch (key) {
					case (short)LogPacketVariable.Level:
						result += Level;
						break;
					case (short)LogPacketVariable.Text:
						result += Text;
						break;
					default:
						consumed = false;
						break;
				}
				if (consumed) result += " |";
			}
			return result;
		}
		#endregion

	}
}
