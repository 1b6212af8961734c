using System;
using System.Threading;

using Logger;

namespace Example {
	/// <summary>
	/// Plays both callers of the library: a logging service that runs a LoggerServer, and an
	/// application that logs each line of standard input through LoggerClient.
	/// </summary>
	public class Program {
		protected static readonly string source = "Example";

		public static void Main(string[] args) {
			LoggerServer server = new LoggerServer();
			server.LogPacketReceived += delegate(object sender, LogPacketEventArgs e) {
				Console.WriteLine(e.SenderId + " " + e.Packet.Source + " " + e.Packet);
			};
			server.Start();

			string line;
			while ((line = Console.ReadLine()) != null) {
				// A first word that names a MessageLevel gives the level; the rest is the text.
				string[] words = line.Split(new char[] { ' ' }, 2);
				if (Enum.IsDefined(typeof(MessageLevel), words[0])) {
					LoggerClient.Log.WriteLine((MessageLevel)Enum.Parse(typeof(MessageLevel), words[0]), source, words.Length > 1 ? words[1] : "");
				}
				else {
					LoggerClient.Log.WriteLine(MessageLevel.Information, source, line);
				}
			}

			Thread.Sleep(500);
			server.Stop();
			server.Dispose();
			Console.WriteLine("Day files: " + LogFileWriter.InitDayLog(source).FilePath);
		}
	}
}
