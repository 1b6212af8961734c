/*
 * Sends log lines from an application to the logger server: each call joins its text parts, builds
 * a LogMessagePacket with level, source, user name and Windows session id, serializes it and sends
 * the bytes as one UDP datagram through LoggerUdpClient. Settings come from the registry when a
 * client is created, and the static Log instance is the shared entry point. Exceptions while
 * building or sending are caught and logged to Common.LogDebugMessage instead of reaching the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;

using System.Net;
using System.Reflection;

namespace Logger {
	public class LoggerClient:IDisposable {

		#region Private attributes

		/// <summary>
		/// Read once at type initialization; when false, no UDP client is created and each
		/// WriteLine returns at once.
		/// </summary>
		protected static bool enabled = Common.GetLoggerUsage();

		/// <summary>
		/// Shared by all instances: the first 10 failures are logged, the 10th with a suppression
		/// notice.
		/// </summary>
		protected static long failedWriteLines = 0;
		protected static long maximumFails = 10;

		#endregion Private attributes

		#region Implementation attributes

		protected LoggerUdpClient loggerUdpClient;
		/// <summary>
		/// Stays -1, as userName stays empty, if InitThis throws before setting it.
		/// </summary>
		protected int sessionId=-1;
		protected int useTrace;
		protected string userName="";

		#endregion Implementation attributes

		//////////////////////////////
		#region Construction, destruction, disposing
		//////////////////////////////

		public LoggerClient() {
			disposed = false;
			InitThis(Common.GetLoggerServerIpAddress(), Common.GetLoggerServerPort());
			
		}

		public LoggerClient(IPAddress serverIpAddress, int port) {
			disposed = false;
			InitThis(serverIpAddress, port);
		}

		// use C# destructor syntax for finalization code
		~LoggerClient() {
			// do not re-create Dispose clean-up code here 
			Dispose(/*disposing:*/false);
		}

		#endregion Construction, destruction, disposing

		//////////////////////////////
		#region Public logging methods
		//////////////////////////////

		public static LoggerClient Log = new LoggerClient();

		#region Error messages

		/// <summary>
		/// A call with one or more string arguments binds to the (string source, ...) overload,
		/// because C# prefers the candidate with more declared parameters, so LogError("disk full")
		/// logs source "disk full" with empty text; this overload is chosen only for no arguments
		/// or an explicit string[].
		/// </summary>
		public void LogError(params string[] text) {
			WriteLine(MessageLevel.Error, text);
		}	
		
		public void LogError(Type t, params string[] text) {
			WriteLine(MessageLevel.Error, t, text);
		}

		public void LogError(string source, params string[] text) {
			WriteLine(MessageLevel.Error, source, text);
		}

		#endregion Error messages

		#region Warning messages
		public void LogWarning(params string[] text) {
			WriteLine(MessageLevel.Warning, text);
		}

		public void LogWarning(Type t, params string[] text) {
			WriteLine(MessageLevel.Warning, t, text);
		}

		public void LogWarning(string source, params string[] text) {
			WriteLine(MessageLevel.Warning, source, text);
		}

		#endregion Warning messages

		#region Information messages
		public void LogInformation(params string[] text) {
			WriteLine(MessageLevel.Information, text);
		}

		public void LogInformation(Type t, params string[] text) {
			WriteLine(MessageLevel.Information, t, text);
		}

		public void LogInformation(string source, params string[] text) {
			WriteLine(MessageLevel.Information, source, text);
		}
		#endregion Information messages

		public void WriteLine(params string[] text) {
			WriteLine(MessageLevel.Undefined, "DefaultLog", text);
		}

		#endregion Public methods

		//////////////////////////////
		#region Protected methods
		//////////////////////////////

		#region IDisposable stuff

		private bool disposed;

		public void Dispose() {
			Dispose(/*disposing:*/true);
			// get rid of unmanaged resources, 
			// see C# documentation for "destructors"
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing) {
			if (!disposed) {
				Common.LogDebugMessage("LoggerClient.Dispose ->");
				if (disposing) {
					if (loggerUdpClient != null) {
						loggerUdpClient.Dispose();
						loggerUdpClient = null;
					}
				}
				disposed = true;
				Common.LogDebugMessage("LoggerClient.Dispose <-");
			}
		}
		#endregion IDisposable stuff

		/// <summary>
		/// Source name when none is given: the process's entry assembly.
		/// </summary>
		protected static string GetCurrentAssembly() {
			return Assembly.GetEntryAssembly().GetName().Name;
		}

		/// <summary>
		/// Source name from the assembly that defines t.
		/// </summary>
		protected static string GetAssembly(Type t) {
			return Assembly.GetAssembly(t).GetName().Name;
		}

		private void InitThis(IPAddress serverIpAddress, int port) {
			try {
				useTrace = Common.GetLoggerClientTraceUsage();
				userName = Environment.UserName;
				sessionId = Process.GetCurrentProcess().SessionId;
				if (enabled) {
					loggerUdpClient = new LoggerUdpClient(serverIpAddress, port);
				}
				else {
					Common.LogDebugMessage("Logging is disabled.");
				}
			}
			catch (Exception ex) {
				Common.LogDebugMessage("LoggerClient.ctor failed. Details: " + ex);
			}
		}

		public void WriteLine(MessageLevel messageLevel, params string[] text) {
			WriteLine(messageLevel, GetCurrentAssembly(), text);
		}

		public void WriteLine(MessageLevel messageLevel, Type t, params string[] text) {
			WriteLine(messageLevel, GetAssembly(t), text);
		}

		public void WriteLine(MessageLevel messageLevel, string source, params string[] text) {
			if (!enabled) return;
			
			// Null or no parts give "", one part is used as is, and several are joined by single
			// spaces with trailing spaces trimmed, so {"a", "b "} gives "a b".
			if (text == null) {
				text = new string[] { "" };
			}
			string result = "";
			int numTexts = text.Length;
			if (numTexts == 0) { }
			else if (numTexts == 1) result = text[0];
			else {
				foreach (string t in text) {
					result = result + t + " ";
				}
				result = result.TrimEnd(' ');
			}

			// Tracing happens before sending, and whether or not a UDP client exists.
			if (useTrace == 2 || (useTrace == 1 && messageLevel == MessageLevel.Error)) {
				Trace.WriteLine(Common.TracePrefix + source + " | " + messageLevel + " | " + result);
			}

			try {
				LogMessagePacket lmp = LogMessagePacket.CreatePacketForSending();
				lmp.ContentType = MessageContentType.Text;
				lmp.Source = source;
				lmp.Level = messageLevel;
				lmp.SessionId = sessionId;
				lmp.Text = result;
				lmp.UserName = userName;
				MemoryStream ms = new MemoryStream();
				BinaryWriter bw = new BinaryWriter(ms);
				lmp.Serialize(bw);
				bw.Flush();
				ms.Flush();
				byte[] bytes = ms.ToArray();
				bw.Close();
				ms.Close();
				// loggerUdpClient is null when logging was disabled or construction failed; the
				// packet is then built and dropped.
				if (loggerUdpClient != null) loggerUdpClient.Send(bytes, bytes.Length);
			}
			catch (Exception ex) {
				failedWriteLines++;
				if (failedWriteLines <= maximumFails) {
					Common.LogDebugMessage("LoggerClient.WriteLine failed. Details: " + ex);
					if (failedWriteLines == maximumFails) {
						Common.LogDebugMessage("LoggerClient: FUTURE ERROR MESSAGES WILL BE SUPPRESSED.");
					}
				}
			}
		}

		#endregion Protected methods

	}
}
