/*
 * Reads logger settings from named values under a Logger key below the shared-components root in
 * HKEY_LOCAL_MACHINE, falling back to built-in defaults when a value is missing or unreadable, and
 * builds log file name prefixes from user, session and source. The two private readers open the
 * key afresh on every call, so each getter reflects the registry at that moment; the client,
 * server and file writer read the settings once and keep the results. LogDebugMessage is the
 * fallback diagnostic path those classes share: it writes to Trace and to a per-day file in the
 * temp folder, trapping exceptions from the file work.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;

using Microsoft.Win32;
using System.Diagnostics;
using CMCCommon;

namespace Logger {
	/// <summary>
	/// Summary description for Common.
	/// </summary>
	public class Common {

		#region Constants

		public static readonly int DefaultPort = 42551;
		protected static readonly string initialDayLogPrefix = "Pridelio_Logger";

		public static readonly string ClientIpAddressKey = "ClientIpAddress";
		public static readonly string ClientWritesToTraceKey = "ClientWritesToTrace";
		public static readonly string LoggerEnabledKey = "LoggerEnabled";
		public static readonly string PortKey = "Port";
		public static readonly string ServerIpAddressKey = "ServerIpAddress";
		public static readonly string ServerWritesToTraceKey = "ServerWritesToTrace";
		public static readonly string UseDumpFileKey = "UseDumpFile";
		public static readonly string UseFileKey = "UseFile";
		
		#endregion Constants

		//////////////////////////////
		#region Registry support
		//////////////////////////////

		#region Registry support: paths

		public static string LoggerRegistryPath { get { return CMCCommonDefs.GetSharedComponentsRegistryRoot()+@"\"+"Logger"; } }

		#endregion Paths

		#region Registry support: value reading methods

		/// <summary>
		/// Returns true only when the key and value exist and convert to int; otherwise the out
		/// value stays -1 and any exception goes to Trace rather than to the caller.
		/// </summary>
		private static bool GetIntRegistryValue(string keyName, out int retrievedValue) {

			int value = -1;
			bool result = false;
			RegistryKey rk = Registry.LocalMachine;
			try {
				RegistryKey subkey = rk.OpenSubKey(LoggerRegistryPath);
				if (subkey != null) {
					object o = subkey.GetValue(keyName);
					if (o != null) {
						try {
							try {
								// A DWORD value unboxes directly; other types, such as a string
								// value "8080", fall through to Convert.ToInt32, and a failed
								// conversion ends in the outer catch with result still false.
								value = (int)o;
							}
							catch (InvalidCastException) {
								value = Convert.ToInt32(o);
							}

						}
						finally {
							// Closes the subkey whether or not conversion throws; when the value
							// is missing, the else branch closes it instead.
							subkey.Close();
						}
						result = true;
					}
					else {
						subkey.Close();
					}
				}
			}
			catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine("Exception in Logger.Common.GetIntRegistryValue: " + ex);
			}
			rk.Close();
			retrievedValue = value;
			return result;
		}

		/// <summary>
		/// A value that is not a string, such as a DWORD, makes the cast throw; the catch traces it
		/// and the method returns false with a null out value.
		/// </summary>
		private static bool GetStringRegistryValue(string keyName, out string retrievedValue) {
			string value = null;
			bool result = false;
			RegistryKey rk = Registry.LocalMachine;
			try {
				RegistryKey subkey = rk.OpenSubKey(LoggerRegistryPath);
				if (subkey != null) {
					object o = subkey.GetValue(keyName);
					subkey.Close();
					if (o != null) {
						value = (string)o;
						result = true;
					}
				}
			}
			catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine("Exception in Logger.Common.GetStringRegistryValue: "+ex);
			}
			rk.Close();
			retrievedValue = value;
			return result;
		}
		#endregion Value reading methods
		#region Definition retrieval methods

		/// <summary>
		/// Off by default: only a present, non-zero value turns on the Base64 dump file.
		/// </summary>
		public static bool GetLoggerDumpFileUsage() {
			bool retval = false;
			int retrievedValue;
			if (GetIntRegistryValue(UseDumpFileKey, out retrievedValue)) {
				retval = retrievedValue != 0;
			}
			return retval;
		}

		/// <summary>
		/// On by default, like file output below: only a present value of 0 turns it off, so a
		/// missing key or unreadable value keeps logging enabled.
		/// </summary>
		public static bool GetLoggerUsage() {
			bool retval = true;
			int retrievedValue;
			if (GetIntRegistryValue(LoggerEnabledKey, out retrievedValue)) {
				retval = retrievedValue != 0;
			}
			return retval;
		}

		public static bool GetLoggerFileUsage() {
			bool retval = true;
			int retrievedValue;
			if (GetIntRegistryValue(UseFileKey, out retrievedValue)) {
				retval = retrievedValue != 0;
			}
			return retval;
		}

		public static string GetLogFilePrefix(string messageSource) {
			return initialDayLogPrefix+"-"+ToFileNamePart(messageSource);
		}

		/// <summary>
		/// For example, user "user1", session 2 and source "A/B" give "Pridelio_Logger-user1-2-A_B".
		/// </summary>
		public static string GetLogFilePrefix(string userName, int session, string messageSource) {
			return initialDayLogPrefix + "-"+ToFileNamePart(userName)+"-"+session.ToString()+"-"+ ToFileNamePart(messageSource);
		}

		/// <summary>
		/// Replaces each character that Path.GetInvalidFileNameChars lists with '_', so a user or
		/// source cannot add a path separator; on Windows "x:y" becomes "x_y". Null comes back as
		/// null, and concatenation then leaves an empty segment between two hyphens.
		/// </summary>
		private static string ToFileNamePart(string part) {
			if (part == null) return null;
			char[] invalid = Path.GetInvalidFileNameChars();
			char[] chars = part.ToCharArray();
			for (int i = 0; i < chars.Length; i++) {
				if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
			}
			return new string(chars);
		}

		/// <summary>
		/// The final name comes from clsDayLog.GenerateLogFileName; only the prefix is built here.
		/// </summary>
		public static string GetDayLogFileName(string messageSource) {
			return DayLog.clsDayLog.GenerateLogFileName(GetLogFilePrefix(messageSource));
		}

		public static string GetDayLogFileName(string userName, int session, string messageSource) {
			return DayLog.clsDayLog.GenerateLogFileName(GetLogFilePrefix(userName, session, messageSource));
		}

		/// <summary>
		/// Returns the raw integer, not a flag: -1 when the value is absent or unreadable.
		/// LoggerClient traces every message for 2, only errors for 1 and nothing for any other
		/// value.
		/// </summary>
		public static int GetLoggerClientTraceUsage() {
			int retval = 0;
			GetIntRegistryValue(ClientWritesToTraceKey, out retval);
			return retval;
		}

		public static bool GetLoggerServerTraceUsage() {
			bool retval = false;
			int retrievedValue;
			if (GetIntRegistryValue(ServerWritesToTraceKey, out retrievedValue)) {
				retval = retrievedValue != 0;
			}
			return retval;
		}

		/// <summary>
		/// Always loopback; no registry value is read, so the default client and server reach only
		/// the local machine.
		/// </summary>
		public static System.Net.IPAddress GetLoggerServerIpAddress() {
			return System.Net.IPAddress.Loopback;
		}

		public static System.Net.IPAddress GetLoggerClientIpAddress()
		{
			return System.Net.IPAddress.Loopback;
		}

		public static readonly string LogFolderKey = "Folder";

		public static readonly string TempFolder = Path.GetTempPath();
		public static readonly string CommonFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
		public static readonly string DefaultLogSubfolder = "Pridelio logs";
		public static readonly string DefaultLogFolder = Path.Combine(Path.Combine(CommonFolder, "Pridelio"), DefaultLogSubfolder);

		/// <summary>
		/// The registry Folder value, when present, replaces the default "Pridelio\Pridelio logs"
		/// under CommonApplicationData.
		/// </summary>
		public static string GetLogFileFolder() {
			// The registry value is used as given, without checking that the folder exists;
			// InitLogFolder creates it.
			string retval = DefaultLogFolder;
			string retrievedValue;
			if (GetStringRegistryValue(LogFolderKey, out retrievedValue) && retrievedValue != null) {
				retval = retrievedValue;
			}
			return retval;
		}

		public static string GetSystemLogFileFolder()
		{
			return GetLogFileFolder();
		}

		public static int GetLoggerServerPort() {
			int retval = DefaultPort;
			int retrievedValue;
			if (GetIntRegistryValue(PortKey, out retrievedValue)) {
				retval = retrievedValue;
			}
			return retval;
		}

		#endregion Definition retrieval methods

		#endregion Registry support

		//////////////////////////////
		#region Common
		//////////////////////////////

		public static void InitLogFolder() {
			// Each GetLogFileFolder call rereads the registry. A creation failure is only logged,
			// and callers go on; LogFileWriter.InitDayLog then falls back to the temp path.
			if (!Directory.Exists(GetLogFileFolder())) {
				Trace.WriteLine("Folder " + GetLogFileFolder() + " does not exist. Creating...");
				try {
					Directory.CreateDirectory(GetLogFileFolder());
					Trace.WriteLine("Folder " + GetLogFileFolder() + " created.");
				}
				catch (Exception ex) {
					LogDebugMessage("Folder creation failed. Details: " + ex);
				}
			}
		}

		public static readonly string TracePrefix = "LOGGER: ";

		/// <summary>
		/// Traces the message and appends it to a per-day file in the temp folder named
		/// "Pridelio_Logger_yyyyMMdd.log". Month and day are zero-padded to two digits.
		/// </summary>
		public static void LogDebugMessage(string errorMessage) {
			Trace.WriteLine(TracePrefix + errorMessage);
			FileStream fileStream = null;
			StreamWriter logWriter = null;
			try {
				try {
					DateTime now = DateTime.Now;
					// Built from local time on each call, so messages after midnight go to the
					// next day's file.
					string logFileName = "Pridelio_Logger_" + now.Year.ToString() + (now.Month < 10 ? "0" + now.Month.ToString() : now.Month.ToString()) + (now.Day < 10 ? "0" + now.Day.ToString() : now.Day.ToString()) + ".log";
					// FileMode.Append creates the file when missing; FileShare.ReadWrite lets
					// other writers hold it open at the same time.
					fileStream = File.Open(Path.Combine(TempFolder, logFileName), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
					logWriter = new StreamWriter(fileStream);
					string assemblyName = null;
					try {
						// GetEntryAssembly returns null in some hosts, making GetName throw; that
						// is swallowed and the line shows "[Unknown assembly]".
						assemblyName = Assembly.GetEntryAssembly().GetName().Name;
					}
					catch (NullReferenceException) {
					}
					logWriter.WriteLine(DateTime.Now.ToString() + " " + (assemblyName ?? "[Unknown assembly]") + ": " + (errorMessage ?? "[null error message]"));
				}
				catch (NullReferenceException ex) {
					Trace.WriteLine(TracePrefix + "Common.LogDebugMessage failed. Details: " + ex);
					if (fileStream == null) {
						Trace.WriteLine(TracePrefix + "FileStream object is null.");
					}
					if (logWriter == null) {
						Trace.WriteLine(TracePrefix + "StreamWriter object is null.");
					}
				}

				// The writer is flushed and closed before its stream so buffered text reaches the
				// file first.
				if (logWriter != null) logWriter.Flush();
				if (fileStream != null) fileStream.Flush();
				if (logWriter != null) logWriter.Close();
				if (fileStream != null) fileStream.Close();
			}
			catch (Exception ex) {
				Trace.WriteLine(TracePrefix + "Common.LogDebugMessage failed. Details: " + ex);
			}
		}
		#endregion

	}
}
