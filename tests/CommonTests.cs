/*
 * Checks the settings that Common reads from the logger registry key, the log file prefix, and the
 * debug file in the temp folder.
 */
using System;
using System.IO;
using Xunit;

namespace Logger.Tests {
	public class CommonTests : LoggerTestBase {

		[Fact]
		public void SettingsAreReadFromTheLoggerKey() {
			try {
				// Both an integer value and a numeric string give the port, while a non-numeric
				// string falls back to DefaultPort.
				SetSetting(Common.PortKey, 43210);
				Assert.Equal(43210, Common.GetLoggerServerPort());
				SetSetting(Common.PortKey, "43211");
				Assert.Equal(43211, Common.GetLoggerServerPort());
				SetSetting(Common.PortKey, "not a port");
				Assert.Equal(Common.DefaultPort, Common.GetLoggerServerPort());

				// With no value present, file usage defaults to on, and a value of 0 turns it off.
				Assert.True(Common.GetLoggerFileUsage());
				SetSetting(Common.UseFileKey, 0);
				Assert.False(Common.GetLoggerFileUsage());

				Assert.Equal(Common.DefaultLogFolder, Common.GetLogFileFolder());
				SetSetting(Common.LogFolderKey, "/var/log/somewhere");
				Assert.Equal("/var/log/somewhere", Common.GetLogFileFolder());
			}
			finally {
				RemoveSetting(Common.PortKey);
				RemoveSetting(Common.UseFileKey);
				RemoveSetting(Common.LogFolderKey);
			}
		}

		[Fact]
		public void LogFilePrefixReplacesCharactersThatCannotStandInAFileName() {
			// The slash in the source becomes an underscore, and user, session and source are
			// joined with hyphens.
			Assert.Equal("Pridelio_Logger-user1-2-A_B", Common.GetLogFilePrefix("user1", 2, "A/B"));
		}

		[Fact]
		public void DebugMessagesGoToTheDayDebugFileInTemp() {
			string message = "debug " + Guid.NewGuid().ToString("N");
			Common.LogDebugMessage(message);
			// The debug file carries today's date in the yyyyMMdd format.
			string file = Path.Combine(Path.GetTempPath(), "Pridelio_Logger_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			Assert.Contains(message, ReadShared(file));
		}
	}
}
