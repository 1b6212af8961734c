/*
 * Listens on a local UDP port on a background thread and raises PacketReceived with the sender's
 * address and the datagram bytes for each packet. Start first calls Stop, then binds the socket
 * and launches ReceiveThread. ReceiveThread loops on a blocking Receive while continueRunning
 * holds and rebuilds the socket after each failure. Stop and Dispose abort the thread before
 * closing the socket. The failure counters and the stoppedReceiving latch are static, so once the
 * receive threads together fail more than maximumFails times, each running loop ends at its next
 * pass and later loops exit at once.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Logger
{
    public class LoggerUdpServer : IDisposable
    {

        #region variables


        protected UdpClient receivingUdpClient;
        protected IPAddress senderIpAddress;
        protected int receivingPort;
        /// <summary>
        /// Volatile so the receive thread sees the write from Stop. The loop tests it only between
        /// Receive calls, so a thread blocked in Receive is ended by Abort rather than by this
        /// flag.
        /// </summary>
        protected volatile bool continueRunning;
        protected Thread loggerThread;
        /// <summary>
        /// Incremented only on the receive thread.
        /// </summary>
        protected volatile int packetsReceived;

        private bool disposed;

        /// <summary>
        /// Static and shared by all instances. startFails and stopFails only limit how many errors
        /// are logged, while threadFails above maximumFails latches stoppedReceiving.
        /// </summary>
        protected static long startFails = 0;
        protected static long stopFails = 0;
        protected static long threadFails = 0;
        protected static long maximumFails = 10;
        protected static bool stoppedReceiving = false;

        #endregion // variables


        #region event declarations

        /// <summary>
        /// Raised on the receive thread, not the caller's thread. A handler that throws lands in
        /// the general catch in ReceiveThread, which counts it in threadFails and rebuilds the
        /// socket.
        /// </summary>
        public event EventHandler<PacketEventArgs> PacketReceived;

        #endregion // event declarations


        #region constructor & destructor

        /// <summary>
        /// Only stores settings; no socket exists until Start.
        /// </summary>
        public LoggerUdpServer(IPAddress clientIpAddress, int port)
        {
            this.disposed = false;
            this.senderIpAddress = clientIpAddress;
            this.receivingPort = port;
            this.packetsReceived = 0;
        }


        /// <summary>
        /// Passes false, so the finalizer neither aborts the thread nor closes the socket.
        /// </summary>
        ~LoggerUdpServer()
        {
            Dispose(false);
        }

        #endregion // constructor & destructor


        #region methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                Common.LogDebugMessage("LoggerUdpServer.Dispose ->");
                if (disposing)
                {
                    if (null != this.loggerThread)
                    {
                        // The thread is aborted before the socket is closed, in the same order as
                        // Stop.
                        this.loggerThread.Abort();
                        this.loggerThread = null;
                    }
                    if (null != this.receivingUdpClient)
                    {
                        this.receivingUdpClient.Close();
                        this.receivingUdpClient = null;
                    }
                }
                this.disposed = true;
                Common.LogDebugMessage("LoggerUdpServer.Dispose <-");
            }   
        }


        /// <summary>
        /// Binds to the given local port with a 1 MiB receive buffer and connects toward the sender
        /// address with port 0. It throws if the port cannot be bound, for example while an older
        /// socket still holds it.
        /// </summary>
        protected UdpClient InitSocket(int port)
        {
            UdpClient result = new UdpClient(port);
            result.Client.ReceiveBufferSize = 1048576;
            result.Connect(senderIpAddress, 0);
            return result;
        }

        protected virtual void OnPacketReceived(PacketEventArgs e)
        {
            // Copying the delegate to a local means a handler that unsubscribes between the null
            // check and the call cannot cause a NullReferenceException.
            EventHandler<PacketEventArgs> handler = PacketReceived;
            if (null != handler)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Runs on loggerThread and returns at once if the latch is already set. Otherwise each
        /// pass checks the latch and the shared failure count, receives one datagram and raises the
        /// event.
        /// </summary>
        protected void ReceiveThread()
        {
            if (stoppedReceiving)
            {
                this.continueRunning = false;
                return;
            }
            try
            {
                Common.LogDebugMessage("Receiving messages from " + this.senderIpAddress?.ToString() + ":" + this.receivingPort.ToString() + ".");

                while (this.continueRunning)
                {
                    if (stoppedReceiving)
                    {
                        this.continueRunning = false;
                        return;
                    }

                    // Only sets the latch: this pass still receives once more, and the check above
                    // ends the loop on the next pass.
                    if (threadFails > maximumFails)
                    {
                        stoppedReceiving = true;
                        Common.LogDebugMessage("LoggerUdpServer: TOO MANY EXCEPTIONS. ReceiveThread WILL DO NOTHING AFTER THIS.");
                    }

                    try
                    {
                        // Receive overwrites this endpoint with the actual sender, whose address
                        // goes into the event arguments.
                        IPEndPoint sender = new IPEndPoint(this.senderIpAddress, 0);
                        byte[] receivedBytes = this.receivingUdpClient.Receive(ref sender);
                        if (null != receivedBytes)
                        {
                            ++(this.packetsReceived);
                            PacketEventArgs args = new PacketEventArgs(sender.Address.ToString(), receivedBytes);
                            OnPacketReceived(args);
                        }
                    }
                    catch(ObjectDisposedException ode)
                    {
                        ++threadFails;
                        Common.LogDebugMessage("Unexpected ObjectDisposedException in LoggerUdpServer.ReceiveThread: " + ode.ToString());
                        Common.LogDebugMessage("Re-creating socket!");
                        // The client is already disposed, so it is replaced without Close. If
                        // InitSocket throws here or in the catches below, the exception leaves the
                        // loop and the outer catches end the thread.
                        this.receivingUdpClient = this.InitSocket(this.receivingPort);
                    }
                    catch (SocketException sex)
                    {
                        ++threadFails;
                        Common.LogDebugMessage("Unexpected SocketException (1) in LoggerUdpServer.ReceiveThread: " + sex.ToString());
                        Common.LogDebugMessage("Socket error code: " + sex.ErrorCode.ToString());
                        Common.LogDebugMessage("Re-creating socket!");
                        // The open socket still holds the port, so it is closed first.
                        this.receivingUdpClient.Close();
                        this.receivingUdpClient = this.InitSocket(this.receivingPort);
                    }
                    catch (ThreadAbortException)
                    {
                        // Clears the flag and rethrows, so the abort is not treated as an ordinary
                        // failure by the general catch below.
                        this.continueRunning = false;
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any other exception, including one from a PacketReceived handler, also
                        // costs one threadFails and a new socket.
                        ++threadFails;
                        Common.LogDebugMessage("Unexpected Exception (1) in LoggerUdpServer.ReceiveThread: " + e.ToString());
                        Common.LogDebugMessage("Re-creating socket!");
                        this.receivingUdpClient.Close();
                        this.receivingUdpClient = this.InitSocket(this.receivingPort);
                    }
                } // while (this.continueRunning)
            }
            catch (SocketException sex1)
            {
                ++threadFails;
                Common.LogDebugMessage("Unexpected SocketException (2) in LoggerUdpServer.ReceiveThread: " + sex1.ToString());
                Common.LogDebugMessage("Socket error code: " + sex1.ErrorCode.ToString());
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                ++threadFails;
                Common.LogDebugMessage("Unexpected Exception (2) in LoggerUdpServer.ReceiveThread: " + ex.ToString());
            }
            // Reached when the loop condition turns false or after an outer failure is logged. The
            // two early returns inside the loop skip this line and the log after it.
            this.continueRunning = false;
            Common.LogDebugMessage("Stopped reading log messages from " + this.senderIpAddress?.ToString() + " and port " + receivingPort.ToString() + ".");
        }


        public void Start()
        {
            Trace.WriteLine("LoggerUdpServer.Start ->");
            // Stopping first lets Start be called again: the old thread is aborted and its socket
            // closed, which frees the port for the new bind.
            Stop();
            try
            {

                this.receivingUdpClient = InitSocket(this.receivingPort);

                this.loggerThread = new Thread(new ThreadStart(ReceiveThread));
                // Set before the thread starts, so the loop does not see false and exit at once.
                this.continueRunning = true;

                this.loggerThread.Start();
            }
            catch (Exception ex)
            {
                // When the bind or thread start fails, the failure is only counted and logged.
                // Logging is suppressed after maximumFails failures, and Start does not rethrow.
                ++startFails;
                if (startFails <= maximumFails)
                {
                    Common.LogDebugMessage("Unexpected exception in LoggerUdpServer.Start: " + ex.ToString());
                    if(startFails == maximumFails)
                    {
                        Common.LogDebugMessage("LoggerUdpServer.Start: FUTURE ERROR MESSAGES WILL BE SUPPRESSED.");
                    }
                }
            }
            Trace.WriteLine("LoggerUdpServer.Start <-");
        }


        /// <summary>
        /// Can be called when nothing was started, since both fields are null-checked. The socket
        /// is closed after the thread is aborted, as in Dispose, so that the thread's catch blocks
        /// cannot re-create it.
        /// </summary>
        public void Stop()
        {
            Trace.WriteLine("LoggerUdpServer.Stop ->");
            try
            {
                this.continueRunning = false;
                if (null != this.loggerThread)
                {
                    this.loggerThread.Abort();
                    this.loggerThread = null;
                }
                if (null != this.receivingUdpClient)
                {
                    this.receivingUdpClient.Close();
                    this.receivingUdpClient = null;
                }
            }
            catch (Exception ex)
            {
                // Errors inside the try are counted and logged rather than rethrown, so Start can
                // rely on its call to Stop returning.
                ++stopFails;
                if (stopFails <= maximumFails)
                {
                    Common.LogDebugMessage("Unexpected exception in LoggerUdpServer.Stop: " + ex.ToString());
                    if (stopFails == maximumFails)
                    {
                        Common.LogDebugMessage("LoggerUdpServer.Stop: FUTURE ERROR MESSAGES WILL BE SUPPRESSED.");
                    }
                }
            }
            Trace.WriteLine("LoggerUdpServer.Stop <-");
        }

        #endregion // methods

    }
}
