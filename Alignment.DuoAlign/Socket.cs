using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// Internal class to connect to an Ethernet port.
    /// </summary>
    public class Socket : Disposable, ISocket
    {
        private System.Net.Sockets.Socket socket;

        /// <summary>
        /// Initializes a new instance of the <see cref="Socket"/> class using the IP address given.
        /// </summary>
        /// <param name="ipAddress">The IP address of the projector.</param>
        /// <param name="port">The port number.</param>
        /// <param name="timeout">The amount of time to spend connecting to the socket before throwing an exception.</param>
        /// <returns>A new Socket that can send and receive messages.</returns>
        public Socket(IPAddress ipAddress, int port, TimeSpan timeout)
        {
            // IPv4 TCP only; an IPv6 address fails to connect.
            this.socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                var asyncResult = this.socket.BeginConnect(ipAddress, port, null, null);

                // A connect that finishes after the timeout is still seen as a failure, because
                // Connected is checked right after the wait.
                asyncResult.AsyncWaitHandle.WaitOne(timeout);

                if (!this.socket.Connected)
                {
                    throw new TimeoutException("Failed to connect to projector " + ipAddress);
                }
            }
            catch
            {
                // The socket is cleared before rethrowing; the constructor never returns a
                // half-open socket.
                this.socket.Close();
                this.socket = null;

                throw;
            }
        }

        /// <summary>
        /// Sends the ASCII message; call this version if you do not expect a response.
        /// </summary>
        /// <param name="message">The message to send.</param>
        public void Send(string message)
        {
            this.CheckDisposed();

            var buffer = Encoding.ASCII.GetBytes(message);
            this.socket.Send(buffer);
        }

        /// <summary>
        /// Sends the ASCII message; call this version if you expect a response.
        /// </summary>
        /// <param name="message">The message to send.</param>
        public string SendReceive(string message)
        {
            this.CheckDisposed();

            // The flush read uses a 50 ms timeout. The previous timeout is restored in finally so
            // the read of the reply keeps the caller's setting.
            var oldReceiveTimeout = this.socket.ReceiveTimeout;

            try
            {
                // Setting a small ReceiveTimeout is effectively trying to "flush" the waiting message.
                this.socket.ReceiveTimeout = 50;

                try
                {
                    var buffer = new byte[16384];
                    // Stale bytes left from earlier commands are read and thrown away, so they are
                    // not mistaken for this reply. A SocketException here means nothing was
                    // waiting.
                    this.socket.Receive(buffer);
                }
                catch (SocketException)
                {
                }
            }
            finally
            {
                this.socket.ReceiveTimeout = oldReceiveTimeout;
            }

            this.Send(message);

            // A single Receive returns whatever has arrived so far. The pause gives the projector
            // time to send its whole reply; a longer reply can be cut short.
            Thread.Sleep(500);

            var receiveBuffer = new byte[16384];
            var receiveCount = this.socket.Receive(receiveBuffer);
            return Encoding.ASCII.GetString(receiveBuffer, 0, receiveCount);
        }

        /// <summary>
        /// Utility to dispose managed objects tied to the socket.
        /// </summary>
        protected override void DisposeManaged()
        {
            try
            {
                this.socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
                // A connection that is already gone cannot be shut down; it is still closed.
            }
            this.socket.Close();
            this.socket = null;
        }
    }
}
