/*
 * Two event-argument types pair a sender id with a packet: PacketEventArgs carries raw datagram
 * bytes from LoggerUdpServer, and LogPacketEventArgs carries the decoded LogMessagePacket that
 * LoggerServer hands to its subscribers.
 */
using System;
namespace Logger {
	public class PacketEventArgs : EventArgs {
		protected string senderId;
		protected byte[] packet;

		/// <summary>
		/// The array is kept by reference, not copied.
		/// </summary>
		public PacketEventArgs(string sender, byte[] bytes) {
			packet = bytes;
			senderId = sender;
		}

		#region Properties

		public byte[] Packet { get { return packet; } set { packet = value; } }
		public string SenderId { get { return senderId; } set { senderId = value; } }

		#endregion Properties
	}

    public class LogPacketEventArgs : EventArgs
    {
        protected string senderId;

        protected LogMessagePacket packet;

        public LogPacketEventArgs(string sender, LogMessagePacket lmp)
        {
            packet = lmp;
            senderId = sender;
        }

        #region Properties

        public LogMessagePacket Packet { get { return packet; } set { packet = value; } }
        public string SenderId { get { return senderId; } set { senderId = value; } }

        #endregion Properties
    }
}
