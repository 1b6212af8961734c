/*
 * Checks the wire format of LogMessagePacket: a round trip keeps each field, malformed or
 * oversized input throws, and ToString prints only level and text. These tests touch no registry
 * or socket, so the class doesn't derive from LoggerTestBase.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Xunit;

namespace Logger.Tests {
	public class PacketTests {

		/// <summary>
		/// Each field gets a value other than its default, so a field lost in the round trip would
		/// show up as a failed assertion.
		/// </summary>
		private static LogMessagePacket ErrorPacket() {
			LogMessagePacket lmp = LogMessagePacket.CreatePacketForSending();
			lmp.ContentType = MessageContentType.Text;
			lmp.Level = MessageLevel.Error;
			lmp.SessionId = 7;
			lmp.Source = "Packets";
			lmp.Text = "disk full";
			lmp.Trace = true;
			lmp.UserName = "user1";
			return lmp;
		}

		private static byte[] Serialize(LogMessagePacket lmp) {
			MemoryStream ms = new MemoryStream();
			lmp.Serialize(new BinaryWriter(ms));
			return ms.ToArray();
		}

		[Fact]
		public void RoundTripKeepsEveryField() {
			LogMessagePacket sent = ErrorPacket();
			LogMessagePacket read = LogMessagePacket.Deserialize(Serialize(sent));
			Assert.Equal(MessageContentType.Text, read.ContentType);
			Assert.Equal(MessageLevel.Error, read.Level);
			// SequenceNumber and TimeStamp are set by CreatePacketForSending, so they are compared
			// with the sent packet rather than with constants.
			Assert.Equal(sent.SequenceNumber, read.SequenceNumber);
			Assert.Equal(7, read.SessionId);
			Assert.Equal("Packets", read.Source);
			Assert.Equal("disk full", read.Text);
			Assert.Equal(sent.TimeStamp, read.TimeStamp);
			Assert.True(read.Trace);
			Assert.Equal("user1", read.UserName);

			// Member id 0x03E9 is written E9 03, which is no UTF-8 character.
			GenericPacket gp = new GenericPacket();
			gp.Members.Add((short)LogPacketVariable.Hwnd, new byte[] { 1, 2 });
			MemoryStream ms = new MemoryStream();
			gp.Serialize(new BinaryWriter(ms));
			// The stream must be rewound; otherwise the reader would start at the end and find
			// nothing to read.
			ms.Position = 0;
			Assert.Equal(new byte[] { 1, 2 }, GenericPacket.Deserialize(new BinaryReader(ms)).Members[(short)LogPacketVariable.Hwnd]);
		}

		[Fact]
		public void MalformedPacketsAreRejected() {
			byte[] wrongVersion = Serialize(ErrorPacket());
			// The first byte holds the version, and any value other than the one written must
			// throw.
			wrongVersion[0] = 0x02;
			Assert.Throws<SerializationException>(() => LogMessagePacket.Deserialize(wrongVersion));

			byte[] good = Serialize(ErrorPacket());
			// A single trailing byte beyond the encoded length is enough to be rejected.
			byte[] wrongLength = new byte[good.Length + 1];
			good.CopyTo(wrongLength, 0);
			Assert.Throws<SerializationException>(() => LogMessagePacket.Deserialize(wrongLength));

			// One record that claims 10 data bytes but carries 2.
			TpktPacket tpkt = new TpktPacket();
			tpkt.DataSegment = new byte[] { 0x0A, 0x00, 0x0A, 0x00, 0x41, 0x42 };
			// The buffer is sized from PacketLength, so Serialize has exactly the room that the
			// record needs.
			byte[] shortRecord = new byte[tpkt.PacketLength];
			tpkt.Serialize(shortRecord);
			Assert.Throws<SerializationException>(() => LogMessagePacket.Deserialize(shortRecord));

			// Lengths that the 16-bit fields can't hold are refused, not wrapped.
			Assert.Throws<ArgumentOutOfRangeException>(() => new TpktPacket().DataSegment = new byte[65532]);
			LogMessagePacket longText = ErrorPacket();
			longText.Text = new string('x', 70000);
			// 70000 characters can't fit a length field that holds at most 65535, so Serialize
			// throws instead of writing a truncated length.
			Assert.Throws<SerializationException>(() => Serialize(longText));
		}

		[Fact]
		public void ToStringPrintsLevelAndTextOnly() {
			// Level and text each end with a space between bars; source, user and session are left
			// out.
			Assert.Equal("|Error |disk full |", ErrorPacket().ToString());
		}
	}
}
