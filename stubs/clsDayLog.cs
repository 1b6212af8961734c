// Small working replacement for the maker's day-log library (DayLog), which no package registry
// serves. It holds only the members that Logger calls: one file per day and name body, lines
// appended with their time, old files of the same name body deleted.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace DayLog {
	/// <summary>
	/// Appends lines to the file of the current day, FilePath\NameBody_yyyyMMdd.log.
	/// </summary>
	public class clsDayLog : IDisposable {

		#region Types

		public enum LOG_ENTRYTYPE {
			ERROR
		}

		#endregion Types

		#region Protected attributes

		protected static readonly string dateFormat = "yyyyMMdd";
		protected static readonly string extension = ".log";
		protected DateTime lastCleanup = DateTime.MinValue;

		#endregion Protected attributes

		#region Properties

		public string FilePath { get; set; }
		public string NameBody { get; set; }
		public int DaysToKeepFiles { get; set; }
		public bool TraceOutput { get; set; }

		#endregion Properties

		#region Public methods

		/// <summary>
		/// The file name of today's log for the prefix, e.g. "prefix_20261214.log".
		/// </summary>
		public static string GenerateLogFileName(string prefix) {
			return prefix + "_" + DateTime.Now.ToString(dateFormat, CultureInfo.InvariantCulture) + extension;
		}

		/// <summary>
		/// Writes one line with its time; once a day it first deletes the files of this name body
		/// that are more than DaysToKeepFiles days old.
		/// </summary>
		public void WriteLine(string text) {
			DateTime now = DateTime.Now;
			if (lastCleanup != now.Date) {
				DeleteOldFiles(now.Date.AddDays(-DaysToKeepFiles));
				lastCleanup = now.Date;
			}
			string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text;
			using (FileStream fileStream = File.Open(Path.Combine(FilePath, GenerateLogFileName(NameBody)), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) {
				using (StreamWriter writer = new StreamWriter(fileStream)) {
					writer.WriteLine(line);
				}
			}
			if (TraceOutput) Trace.WriteLine(line);
		}

		public void WriteLine(LOG_ENTRYTYPE entryType, string text) {
			WriteLine(entryType + " " + text);
		}

		public void Dispose() {
		}

		#endregion Public methods

		#region Protected methods

		protected void DeleteOldFiles(DateTime oldestKept) {
			string start = NameBody + "_";
			foreach (string file in Directory.GetFiles(FilePath, start + "*" + extension)) {
				string name = Path.GetFileName(file);
				DateTime day;
				if (name.StartsWith(start, StringComparison.Ordinal) && name.Length == start.Length + dateFormat.Length + extension.Length
					&& DateTime.TryParseExact(name.Substring(start.Length, dateFormat.Length), dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
					&& day < oldestKept) {
					File.Delete(file);
				}
			}
		}

		#endregion Protected methods
	}
}
