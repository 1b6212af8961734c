/*
 * Sends log packets as UDP datagrams to one fixed address and port, and stops sending across the
 * whole process once failures pile up. The constructor builds a connected UdpClient through
 * InitUdpClient. Send pushes each buffer through that client under a per-instance lock. When the
 * send throws ObjectDisposedException or SocketException, Send closes the client, re-creates it
 * and resends once. The failure counters and the stoppedSending latch are static, so every
 * instance adds to the same counts and all instances go quiet together. After Dispose closes the
 * socket, Send drops every packet.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Logger
{
    /// <summary>
    /// Construction and Send log and count their failures rather than throwing them, so a caller
    /// learns nothing from a call about whether a packet left.
    /// </summary>
    public class LoggerUdpClient : IDisposable
    {

        #region variables

        /// <summary>
        /// Null when InitUdpClient failed or after Dispose, and Send then drops the packet. The
        /// retry paths in Send replace this client with a newly built one while holding udpLock.
        /// </summary>
        protected UdpClient sendingUdpClient;
        /// <summary>
        /// The destination is kept so the retry paths in Send can rebuild the socket toward the
        /// same endpoint.
        /// </summary>
        protected IPAddress receivingIpAddress;
        /// <summary>
        /// Counts packets whose send, direct or retried, finished without an exception reaching the
        /// outer catch in Send.
        /// </summary>
        protected long sentPackets;
        protected int receivingPort;

        private bool disposed;
        /// <summary>
        /// Serializes sending with closing and replacing the socket, so one thread does not send on
        /// a client that another thread's retry is closing.
        /// </summary>
        private object udpLock = new object();

        /// <summary>
        /// Static, so shared by all instances. It counts packets dropped because the instance is
        /// disposed or has no client, and sends attempted while the runtime shuts down.
        /// </summary>
        protected static long expectedFails = 0;
        protected static long raisedExceptions = 0;
        protected static long raisedSocketExceptions = 0;
        protected static long raisedObjectDisposedExceptions = 0;
        protected static long unsentPackets = 0;
        /// <summary>
        /// One-way latch: once set, Send on any instance returns at once, and nothing in this class
        /// clears it.
        /// </summary>
        protected static bool stoppedSending = false;
        /// <summary>
        /// Counters are compared with &gt;, so with a limit of 10 the stop happens on the first
        /// Send after a counter reaches 11. Error details are logged only while a counter is 10 or
        /// less.
        /// </summary>
        protected static long maximumFails = 10;

        #endregion // variables

        #region constructor & destructor


        /// <summary>
        /// A failed socket build does not throw: sendingUdpClient stays null, and each later Send
        /// drops its packet and adds to expectedFails. After 11 such drops, the next Send latches
        /// stoppedSending for every instance.
        /// </summary>
        public LoggerUdpClient(IPAddress ipAddress, int port)
        {
            this.disposed = false;
            this.sentPackets = 0;
            this.receivingIpAddress = ipAddress;
            this.receivingPort = port;
            this.udpLock = new Object();
            this.sendingUdpClient = InitUdpClient(ipAddress, this.receivingPort);
        }


        /// <summary>
        /// Passes false, so the finalizer leaves the managed UdpClient alone and only marks the
        /// object disposed.
        /// </summary>
        ~LoggerUdpClient()
        {
            Dispose(false);
        }

        #endregion // constructor & destructor


        #region methods

        public void Dispose()
        {
            Dispose(true);
            // The socket is already released, so the finalizer run is skipped.
            GC.SuppressFinalize(this);
        }


        private void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing.
            if (!this.disposed)
            {
                Common.LogDebugMessage("LoggerUdpClient.Dispose ->");
                if (disposing)
                {
                    if (null != this.sendingUdpClient)
                    {
                        this.sendingUdpClient.Close();
                        this.sendingUdpClient = null;
                    }
                }
                this.disposed = true;
                Common.LogDebugMessage("LoggerUdpClient.Dispose <-");
            }
        }

        /// <summary>
        /// Returns a connected client, or null when any step inside the try throws, such as a null
        /// address or a failing Connect. Callers must handle the null.
        /// </summary>
        private static UdpClient InitUdpClient(IPAddress ipAddress, int port)
        {
            Common.LogDebugMessage("InitUdpClient ->");
            UdpClient result = null;
            try
            {
                Common.LogDebugMessage("Logging to " + ipAddress.ToString() + ":" + port.ToString());
                IPEndPoint ep = new IPEndPoint(ipAddress, port);
                result = new UdpClient();
                // Sets the socket send buffer to 1 MiB (1048576 bytes).
                result.Client.SendBufferSize = 1048576;
                // Connecting fixes the default remote endpoint, which Send(bytes, length) without
                // an endpoint, as used in Send, requires.
                result.Connect(ep);
            }
            catch(Exception ex)
            {
                Common.LogDebugMessage("Creating a logger UDP client failed. Details: " + ex.ToString());
                // Closes a client that was created before the failure, so its socket is not left
                // open.
                if (null != result)
                {
                    result.Close();
                    result = null;
                }
            }
            Common.LogDebugMessage("InitUdpClient <-");
            return result;
        }

        /// <summary>
        /// Checks run in a fixed order: the latch, then the four thresholds, then shutdown,
        /// disposal and a missing client, so a stopped logger costs one flag test per call. Only
        /// the first bytesLength bytes of the buffer are sent.
        /// </summary>
        public void Send(byte[] bytes, int bytesLength)
        {
            if (stoppedSending)
            {
                return;
            }

            // Stop trying if there have been too many unsuccessful tries.
            if (LoggerUdpClient.expectedFails > LoggerUdpClient.maximumFails)
            {
                Common.LogDebugMessage("LoggerUdpClient: TOO MANY EXPECTED FAILURES. STOPPING LOGGING.");
                LoggerUdpClient.stoppedSending = true;
                return;
            }
            if (LoggerUdpClient.raisedObjectDisposedExceptions > LoggerUdpClient.maximumFails)
            {
                Common.LogDebugMessage("LoggerUdpClient: TOO MANY ObjectDisposedExceptions. STOPPING LOGGING.");
                LoggerUdpClient.stoppedSending = true;
                return;
            }
            if (LoggerUdpClient.raisedExceptions > LoggerUdpClient.maximumFails)
            {
                Common.LogDebugMessage("LoggerUdpClient: TOO MANY Exceptions. STOPPING LOGGING.");
                LoggerUdpClient.stoppedSending = true;
                return;
            }
            if (LoggerUdpClient.raisedSocketExceptions > LoggerUdpClient.maximumFails)
            {
                Common.LogDebugMessage("LoggerUdpClient: TOO MANY SocketExceptions. STOPPING LOGGING.");
                LoggerUdpClient.stoppedSending = true;
                return;
            }

            // Count "expected" failures i.e. [possibly](?) fails that occur while the application is terminating.
            if (Environment.HasShutdownStarted)
            {
                ++LoggerUdpClient.expectedFails;
                Common.LogDebugMessage("Application is going down. Packet sending will likely fail.");
            }

            // If this object has been disposed or if the UdpClient has not been initialized, do nothing and return.
            if (disposed)
            {
                ++LoggerUdpClient.expectedFails;
                Common.LogDebugMessage("LoggerUdpClient has been disposed. Dropping packet.");
                return;
            }
            if (null == this.sendingUdpClient)
            {
                ++LoggerUdpClient.expectedFails;
                Common.LogDebugMessage("UdpClient is null. Dropping packet.");
                return;
            }
            try
            {
                try
                {
                    // The lock covers only the send, so the threshold and state checks above run
                    // without it.
                    lock (this.udpLock)
                    {
                        this.sendingUdpClient.Send(bytes, bytesLength);
                    }
                }
                catch(ObjectDisposedException odex)
                {
                    // Worked case with a limit of 10: failures 1 to 10 are logged and retried, and
                    // the tenth also logs the suppression notice. The eleventh is counted without
                    // logging or retry, and the next Send sets stoppedSending.
                    ++LoggerUdpClient.raisedObjectDisposedExceptions;
                    if (LoggerUdpClient.raisedObjectDisposedExceptions <= LoggerUdpClient.maximumFails)
                    {
                        Common.LogDebugMessage("Sending a log message packet failed with ObjectDisposedException. Details: " + odex.ToString());
                        if (null != odex.InnerException)
                        {
                            Common.LogDebugMessage("InnerException: " + odex.InnerException.ToString());
                        }
                        if (LoggerUdpClient.raisedObjectDisposedExceptions == LoggerUdpClient.maximumFails)
                        {
                            Common.LogDebugMessage("LoggerUdpClient.Send: TOO MANY ObjectDisposedExceptions. FUTURE ERROR MESSAGES WILL BE SUPPRESSED.");
                        }
                        // Try closing and re-creating the socket and re-send this one message.
                        lock (this.udpLock)
                        {
                            Common.LogDebugMessage("Closing socket...");
                            this.sendingUdpClient.Close();
                            Common.LogDebugMessage("Re-creating socket...");
                            this.sendingUdpClient = InitUdpClient(this.receivingIpAddress, this.receivingPort);
                            Common.LogDebugMessage("Re-sending packet...");
                            this.sendingUdpClient.Send(bytes, bytesLength);
                            Common.LogDebugMessage("Re-sending successful.");
                        }
                    }
                }
                catch (SocketException sex)
                {
                    // Same handling as for ObjectDisposedException, with its own counter and the
                    // socket error code added to the log.
                    ++LoggerUdpClient.raisedSocketExceptions;
                    if (LoggerUdpClient.raisedSocketExceptions <= LoggerUdpClient.maximumFails)
                    {
                        Common.LogDebugMessage("Sending a log message packet failed with SocketException. Details: " + sex.ToString());
                        Common.LogDebugMessage("SocketException error code: " + sex.ErrorCode.ToString());
                        if (null != sex.InnerException)
                        {
                            Common.LogDebugMessage("InnerException: " + sex.InnerException.ToString());
                        }
                        if (LoggerUdpClient.raisedSocketExceptions == LoggerUdpClient.maximumFails)
                        {
                            Common.LogDebugMessage("LoggerUdpClient.Send: TOO MANY SocketExceptions. FUTURE ERROR MESSAGES WILL BE SUPPRESSED.");
                        }
                        // Try closing and re-creating the socket and re-send this one message.
                        lock (this.udpLock)
                        {
                            Common.LogDebugMessage("Closing socket...");
                            this.sendingUdpClient.Close();
                            Common.LogDebugMessage("Re-creating socket...");
                            this.sendingUdpClient = InitUdpClient(this.receivingIpAddress, this.receivingPort);
                            Common.LogDebugMessage("Re-sending packet...");
                            this.sendingUdpClient.Send(bytes, bytesLength);
                            Common.LogDebugMessage("Re-sending successful.");
                        }
                    }
                }
                // Reached after a direct send or after a retry that did not throw.
                ++this.sentPackets;
            }
            catch (Exception ex)
            {
                // Catches anything thrown by the first send or by either retry block; the packet
                // is lost and not tried again.
                ++LoggerUdpClient.raisedExceptions;
                if (LoggerUdpClient.raisedExceptions <= LoggerUdpClient.maximumFails)
                {
                    Common.LogDebugMessage("Sending a log message packet failed for unknown reason: " + ex.ToString());
                    if (null != ex.InnerException)
                    {
                        Common.LogDebugMessage("InnerException: " + ex.InnerException.ToString());
                    }
                    if (LoggerUdpClient.raisedExceptions == LoggerUdpClient.maximumFails)
                    {
                        Common.LogDebugMessage("LoggerUdpClient.Send: TOO MANY Exceptions. FUTURE ERROR MESSAGES WILL BE SUPPRESSED.");
                    }
                }
            }
        }

        #endregion // methods
    }
}
