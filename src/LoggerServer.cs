/*
 * Runs the receiving end of the logger: it subscribes to LoggerUdpServer's PacketReceived event
 * and, for each datagram, optionally dumps the raw bytes, decodes a LogMessagePacket, writes it
 * through LogFileWriter, traces it and raises LogPacketReceived. Construction reads the registry
 * and creates the UDP server and file writer; Start and Stop control listening; Dispose
 * unsubscribes and releases both. Exceptions are logged to Common.LogDebugMessage under per-kind
 * caps instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Net;

namespace Logger {
	public class LoggerServer: IDisposable {
		#region Events

		/// <summary>
		/// Raised after file and trace output for each decoded packet; an exception from a handler
		/// is caught and counted as a receive failure.
		/// </summary>
		public event EventHandler<LogPacketEventArgs> LogPacketReceived;

		#endregion Events

		#region Private attributes

		protected static bool enabled = Common.GetLoggerUsage();

		/// <summary>
		/// Process-wide counters, each logging its first 10 failures; a decode failure increments
		/// both, since it is rethrown into the outer catch.
		/// </summary>
		protected static long failedToReceivePacket = 0;
		protected static long failedToDeserializePacket = 0;
		protected static long maximumFails = 10;

		#endregion Private attributes

		#region Implementation attributes


		protected LoggerUdpServer loggerUdpServer;
		protected LogFileWriter logFileWriter;
		protected int packetsReceived;

		protected bool useDumpFile;
		protected bool useFile;
		protected bool useTrace;

		#endregion

		#region Properties

		/// <summary>
		/// These flags are read for each packet, so setting them after construction overrides the
		/// registry values at once.
		/// </summary>
		public bool UseDumpFile {
			get { return useDumpFile; }
			set { useDumpFile = value; }
		}

		public bool UseFile {
			get { return useFile; }
			set { useFile = value; }
		}

		public bool UseTrace {
			get { return useTrace; }
			set { useTrace = value; }
		}
		#endregion Properties

		//////////////////////////////
		#region Construction, destruction, disposing
		//////////////////////////////


		public LoggerServer() {
			InitThis(Common.GetLoggerClientIpAddress(), Common.GetLoggerServerPort());
		}

		public LoggerServer(IPAddress clientIpAddress, int port) {
			InitThis(clientIpAddress, port);
		}

		// use C# destructor syntax for finalization code
		~LoggerServer() {
			// do not re-create Dispose clean-up code here 
			Dispose(/*disposing:*/false);
		}

		#endregion Construction, destruction, disposing

		#region Protected methods

		#region IDisposable stuff

		public void Dispose() {
			Dispose(/*disposing:*/true);
			// get rid of unmanaged resources, 
			// see C# documentation for "destructors"
			GC.SuppressFinalize(this);
		}

		private bool disposed;

		private void Dispose(bool disposing) {
			if (!disposed) {
				Common.LogDebugMessage("LoggerServer.Dispose ->");
				if (disposing) {
					if (loggerUdpServer != null) {
						// A new delegate instance still removes the handler, since delegate
						// equality compares target and method.
						loggerUdpServer.PacketReceived -= new EventHandler<PacketEventArgs>(PacketReceived);
						loggerUdpServer.Dispose();
					}
					if (logFileWriter != null) {
						logFileWriter.Dispose();
					}
				}
				disposed = true;
				Common.LogDebugMessage("LoggerServer.Dispose <-");
			}
		}
		#endregion IDisposable stuff

		private void InitThis(IPAddress clientIpAddress, int port) {
			try {
				useDumpFile = Common.GetLoggerDumpFileUsage();
				useFile = Common.GetLoggerFileUsage();
				useTrace = Common.GetLoggerServerTraceUsage();
				packetsReceived = 0;

				if (enabled) {
					// The handler is attached before the writer exists; PacketReceived checks
					// logFileWriter for null before each use.
					loggerUdpServer = new LoggerUdpServer(clientIpAddress, port);
					loggerUdpServer.PacketReceived += new EventHandler<PacketEventArgs>(PacketReceived);
					logFileWriter = new LogFileWriter();
				}
				else {
					Common.LogDebugMessage("Logging is disabled.");
				}
			}
			catch (Exception ex) {
				Common.LogDebugMessage("Creating a logger server failed. Details: " + ex);
			}
		}

		protected virtual void OnLogPacketReceived(LogPacketEventArgs e) {
			if (LogPacketReceived != null) LogPacketReceived(this, e);
		}

		/// <summary>
		/// Does nothing when logging is disabled or the UDP server was not created; exceptions are
		/// logged, not thrown.
		/// </summary>
		public void Start() {
			if (!enabled) return;
			Common.LogDebugMessage("Logger server starting...");
			try {
				if (loggerUdpServer != null) {
					loggerUdpServer.Start();
					Common.LogDebugMessage("Logger server started.");
				}
			}
			catch (Exception ex) {
				Common.LogDebugMessage("LoggerServer.Start failed. Details: " + ex);
			}
		}

		public void Stop() {
			if (!enabled) return;
			Common.LogDebugMessage("Logger server stopping...");
			try {
				if (loggerUdpServer != null) {
					loggerUdpServer.Stop();
					Common.LogDebugMessage("Logger server stopped.");
				}
			}
			catch (Exception ex) {
				Common.LogDebugMessage("LoggerServer.Stop failed. Details: " + ex);
			}
		}

		private void PacketReceived(object sender, PacketEventArgs e) {
			if (!enabled) return;
			try {
				byte[] packet = e.Packet;
				packetsReceived++;
				// Dumps before decoding, so datagrams that fail to decode are still kept in the
				// raw log.
				if (useDumpFile && logFileWriter!=null) logFileWriter.DumpLine(packet);
				LogMessagePacket lmp=null;
				try {
					lmp = LogMessagePacket.Deserialize(packet);
				}
				catch (Exception) {
					failedToDeserializePacket++;
					if (failedToDeserializePacket <= maximumFails) {
						string packetStr = Convert.ToBase64String(packet);
						// 2000 Base64 characters cover the first 1500 bytes of the datagram.
						int maxLength = 2000;
						if (packetStr.Length > maxLength) {
							Common.LogDebugMessage("Deserialization failed for the following packet [TRUNCATED]: " + packetStr.Substring(0, maxLength));
						}
						else {
							Common.LogDebugMessage("Deserialization failed for the following packet: " + packetStr);
						}
						if (failedToDeserializePacket == maximumFails) {
							Common.LogDebugMessage("LoggerServer: FUTURE PACKET DUMPS WILL BE SUPPRESSED.");
						}
					}
					throw;
				}
				// File, then trace, then subscribers; an exception in an earlier step skips the
				// later ones.
				if (useFile && logFileWriter!=null) logFileWriter.WriteLine(lmp);
                if (useTrace) Trace.WriteLine(lmp.ToString());
                var eventArgs = new LogPacketEventArgs(e.SenderId, lmp);
                OnLogPacketReceived(eventArgs);
			}
			catch (Exception ex) {
				failedToReceivePacket++;
				if (failedToReceivePacket <= maximumFails) {
					Common.LogDebugMessage("Exception in LoggerServer.PacketReceived: " + ex);
					if (failedToReceivePacket == maximumFails) {
						Common.LogDebugMessage("LoggerServer: FUTURE ERROR MESSAGES WILL BE SUPPRESSED.");
					}
				}
			}
		}
		#endregion Protected methods
	}
}
