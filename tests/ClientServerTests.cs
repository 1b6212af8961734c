/*
 * Runs a real LoggerServer and LoggerClient over loopback UDP on a port that FreePort found free,
 * and checks what comes out: the LogPacketReceived event and the day files. The tests cover three
 * cases: packets reaching the event and the day files, Start and Stop being repeatable, and an
 * undecodable datagram raising no event but being dumped. Registry settings are process-wide, so
 * the dump test removes its setting in a finally block to keep later tests on the defaults.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Logger.Tests {
	public class ClientServerTests : LoggerTestBase {

		[Fact]
		public void MessagesGoFromClientToServerEventAndDayFiles() {
			// The random id makes the source unique to this run, so the Contains checks on the day
			// files can't match lines left by earlier runs.
			string id = Guid.NewGuid().ToString("N");
			string source = "ClientServer-" + id;
			int port = FreePort();
			List<LogPacketEventArgs> received = new List<LogPacketEventArgs>();
			// The handler signals once per packet, so Wait returns true only after both packets
			// have been handled; the list is read only after that.
			using (CountdownEvent arrived = new CountdownEvent(2))
			using (LoggerServer server = new LoggerServer(IPAddress.Loopback, port)) {
				server.LogPacketReceived += (sender, e) => { received.Add(e); arrived.Signal(); };
				server.Start();
				using (LoggerClient client = new LoggerClient(IPAddress.Loopback, port)) {
					// The extra strings are expected to be joined to the text with single spaces,
					// giving "disk full <id>" as asserted below.
					client.LogError(source, "disk", "full", id);
					client.LogInformation(source, "started");
				}
				Assert.True(arrived.Wait(5000), "both packets should arrive");
				server.Stop();
			}

			// Packets are found by level, not by position, because no arrival order is assumed.
			LogMessagePacket error = received.Find(e => e.Packet.Level == MessageLevel.Error).Packet;
			LogMessagePacket information = received.Find(e => e.Packet.Level == MessageLevel.Information).Packet;
			Assert.All(received, e => Assert.Equal("127.0.0.1", e.SenderId));
			Assert.Equal(source, error.Source);
			Assert.Equal("disk full " + id, error.Text);
			Assert.Equal("started", information.Text);
			Assert.Equal(Environment.UserName, error.UserName);

			// The day file name comes from user, session and source; the error is also expected in
			// the file that uses "_ALL_ERRORS_" as its source.
			string dayFile = ReadShared(DayFile(Common.GetDayLogFileName(error.UserName, error.SessionId, source)));
			Assert.Contains("ERROR |Error |disk full " + id + " |", dayFile);
			Assert.Contains("|Information |started |", dayFile);
			string allErrors = ReadShared(DayFile(Common.GetDayLogFileName(error.UserName, error.SessionId, "_ALL_ERRORS_")));
			Assert.Contains("ERROR |Error |disk full " + id + " |", allErrors);
		}

		[Fact]
		public void ServerStillReceivesAfterRepeatedRestarts() {
			int port = FreePort();
			using (ManualResetEvent arrived = new ManualResetEvent(false))
			using (LoggerServer server = new LoggerServer(IPAddress.Loopback, port)) {
				server.LogPacketReceived += (sender, e) => arrived.Set();
				// Twenty Start and Stop cycles check that each Stop releases the port so that the
				// next Start can bind it again.
				for (int i = 0; i < 20; i++) {
					server.Start();
					Thread.Sleep(50);
					server.Stop();
				}
				server.Start();
				using (LoggerClient client = new LoggerClient(IPAddress.Loopback, port)) client.LogInformation("Restarts", "still here");
				Assert.True(arrived.WaitOne(5000), "the packet should arrive after the restarts");
				server.Stop();
			}
		}

		[Fact]
		public void UndecodableDatagramIsDumpedButRaisesNoEvent() {
			// Sixteen random bytes, with the first forced to 0xFF, which this test relies on to
			// make the datagram undecodable.
			byte[] garbage = Guid.NewGuid().ToByteArray();
			garbage[0] = 0xFF;
			int port = FreePort();
			List<LogMessagePacket> received = new List<LogMessagePacket>();
			SetSetting(Common.UseDumpFileKey, 1);
			try {
				using (ManualResetEvent arrived = new ManualResetEvent(false))
				using (LoggerServer server = new LoggerServer(IPAddress.Loopback, port)) {
					server.LogPacketReceived += (sender, e) => { received.Add(e.Packet); arrived.Set(); };
					server.Start();
					using (UdpClient raw = new UdpClient()) raw.Send(garbage, garbage.Length, new IPEndPoint(IPAddress.Loopback, port));
					// Sent after the garbage, so its arrival shows that the server kept receiving
					// after the bad datagram.
					using (LoggerClient client = new LoggerClient(IPAddress.Loopback, port)) client.LogWarning("DumpTest", "after garbage");
					Assert.True(arrived.WaitOne(5000), "the valid packet should arrive");
					server.Stop();
				}
			}
			finally {
				RemoveSetting(Common.UseDumpFileKey);
			}
			// Exactly one event means the garbage raised none.
			Assert.Single(received);
			Assert.Equal("after garbage", received[0].Text);
			// The dump day file is expected to hold the raw datagram in Base64.
			Assert.Contains(Convert.ToBase64String(garbage), ReadShared(DayFile(Common.GetDayLogFileName("Dump"))));
		}
	}
}
