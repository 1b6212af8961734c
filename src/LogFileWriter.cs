/*
 * Receives decoded log packets on the server side and appends each to a day log chosen by user,
 * session and source, creating those logs on first use and keeping them in a dictionary keyed by
 * file prefix. A separate raw log holds the Base64 of each datagram when dumping is on. Error
 * messages are written twice, once to their own log and once to a shared all-errors log for the
 * same user and session. Dispose releases the day logs it created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using DayLog;

namespace Logger {
	public class LogFileWriter:IDisposable {

		#region Constants

		protected static readonly string undefinedSource="NoSourceModule";
		protected static readonly string undefinedUser = "NoSourceModule";
		protected static readonly string dumpFileId = "Dump";
		/// <summary>
		/// Read once when the type is initialized; a later registry change needs a restart.
		/// </summary>
		protected static readonly string logFolder = Common.GetLogFileFolder();

		#endregion Constants

		#region Protected attributes

		protected Dictionary<string, clsDayLog> dayLogs;
		protected clsDayLog rawDayLog;
		
		/// <summary>
		/// Shared by all instances: the first 10 failures are logged, the 10th adds a suppression
		/// notice, later ones are only counted.
		/// </summary>
		protected static long failedWriteLines = 0;
		protected static long maximumFails = 10;
		
		#endregion Protected attributes

		#region Contructors, destructors and disposing

		public LogFileWriter() {
			Common.InitLogFolder();
			dayLogs = new Dictionary<string, clsDayLog>();
			rawDayLog = InitDayLog(Common.GetLogFilePrefix(dumpFileId));
			disposed = false;
		}

		// use C# destructor syntax for finalization code
		~LogFileWriter() {
			// do not re-create Dispose clean-up code here 
			Dispose(/*disposing:*/false);
		}

		#endregion Construction, destruction, disposing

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
			// Runs once; the finalizer path (disposing false) disposes nothing and only sets the
			// flag.
			if (!disposed) {
				Common.LogDebugMessage("LogFileWriter.Dispose(" + disposing + ") ->");
				if (disposing) {
					if (dayLogs != null) {
						Trace.WriteLine("Disposing " + dayLogs.Values.Count + " specific day logs...");
						foreach (clsDayLog dayLog in dayLogs.Values) {
							Trace.WriteLine("Disposing daylog" + dayLog.NameBody + "...");
							dayLog.Dispose();
						}
						dayLogs.Clear();
						dayLogs = null;
					}
					else {
						Trace.WriteLine("LogFileWriter.Dispose: day log set is NULL!");
					}
					if (rawDayLog != null) {
						rawDayLog.Dispose();
						rawDayLog = null;
					}
					else {
						Trace.WriteLine("LogFileWriter.Dispose: raw log is NULL!");
					}
				}
				disposed = true;
				Common.LogDebugMessage("LogFileWriter.Dispose(" + disposing + ") <-");
			}
		}
		#endregion IDisposable stuff

		public void DumpLine(byte[] array) {
			rawDayLog.WriteLine(Convert.ToBase64String(array));
		}

		public static clsDayLog InitDayLog(string prefix) {
			clsDayLog dayLog = new clsDayLog();
			// The folder is checked for each new log, so while it is missing logs go to the temp
			// path.
			if (Directory.Exists(logFolder)) {
				dayLog.FilePath = logFolder;
			}
			else {
				dayLog.FilePath = Path.GetTempPath();
			}
			dayLog.NameBody = prefix;
			dayLog.DaysToKeepFiles = 5;
			dayLog.TraceOutput = false;
			return dayLog;
		}

		public void WriteLine(LogMessagePacket lmp) {
			string source = lmp.Source ?? undefinedSource;
			int sessionId = lmp.SessionId;
			string fullPrefix = Common.GetLogFilePrefix(lmp.UserName??undefinedUser, sessionId, source);

			clsDayLog dayLog;
			// Example: user "u", session 3 and source "S" give a key ending "-u-3-S"; a later
			// packet with the same three values reuses that log.
			if (!dayLogs.ContainsKey(fullPrefix)) {
				dayLog = InitDayLog(fullPrefix);
				dayLogs.Add(fullPrefix, dayLog);
			}
			else {
				dayLogs.TryGetValue(fullPrefix, out dayLog);
			}
			try {
				switch (lmp.Level) {
					case MessageLevel.Error:
						// The copy shares the original's field arrays, but its setters store new
						// ones, so relabelling it leaves lmp unchanged. Recursing with level
						// ReservedInternal sends it to the _ALL_ERRORS_ log for the same user and
						// session, and the next case ends the recursion.
						LogMessagePacket errorLMP = LogMessagePacket.CreatePacketFrom(lmp);
						errorLMP.Level = MessageLevel.ReservedInternal;
						errorLMP.Source = "_ALL_ERRORS_";
						WriteLine(errorLMP);
						dayLog.WriteLine(clsDayLog.LOG_ENTRYTYPE.ERROR, lmp.ToString());
						break;

					case MessageLevel.ReservedInternal:
						LogMessagePacket warningLMP= LogMessagePacket.CreatePacketFrom(lmp);
						// A further copy gets level Error back, so the all-errors entry prints as
						// Error.
						warningLMP.Level = MessageLevel.Error;
						dayLog.WriteLine(clsDayLog.LOG_ENTRYTYPE.ERROR, warningLMP.ToString());
						break;

					default:
						dayLog.WriteLine(lmp.ToString());
						break;
				}

			}
			catch (Exception ex) {
				failedWriteLines++;
				if (failedWriteLines <= maximumFails) {
					Common.LogDebugMessage("LogFileWriter.WriteLine failed. Details: " + ex);
					if (failedWriteLines == maximumFails) {
						Common.LogDebugMessage("LogFileWriter: FUTURE ERROR MESSAGES WILL BE SUPPRESSED. (1)");
					}
				}
			}
		}
		
		#endregion Protected methods

	}
}
