using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Logger;
using Microsoft.Win32;
using Xunit;

// The settings are process-wide, so tests that change them must not overlap others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Logger.Tests {
	/// <summary>
	/// Points Mono's HKLM at a registry folder of the tests' own before any Logger type reads it.
	/// </summary>
	public abstract class LoggerTestBase {
		static LoggerTestBase() {
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "logger-tests-registry-" + Guid.NewGuid().ToString("N")));
		}

		protected static RegistryKey OpenSettings() {
			return Registry.LocalMachine.CreateSubKey(Common.LoggerRegistryPath);
		}

		protected static void SetSetting(string name, object value) {
			using (RegistryKey key = OpenSettings()) key.SetValue(name, value);
		}

		protected static void RemoveSetting(string name) {
			using (RegistryKey key = OpenSettings()) key.DeleteValue(name, false);
		}

		protected static int FreePort() {
			using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
				return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
			}
		}

		/// <summary>
		/// Reads a day file while a writer may still hold it open.
		/// </summary>
		protected static string ReadShared(string path) {
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
			}
		}

		protected static string DayFile(string fileName) {
			return Path.Combine(LogFileWriter.InitDayLog("folder").FilePath, fileName);
		}
	}
}
