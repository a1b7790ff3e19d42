using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using Common;
using Common.ComponentModel;
using Common.Logging;
using LorbeLio;

namespace EvroVik
{
    /// <summary>
    /// A serial server object.
    /// </summary>
    public class SerialServer
    {
        /// <summary>
        /// May be null; the server then accepts every client and tracks none.
        /// </summary>
        protected IConnectionStore m_ConnectionStore;
        private Thread m_ListenerThread;
        private TcpListener m_Listener;

        /// <summary>
        /// Gets or sets the object that creates the communication agents.
        /// </summary>
        public IConnectionBuilder ConnectionBuilder { get; set; }

        /// <summary>
        /// Initializes a new instance of the SerialServer class.
        /// </summary>
        public SerialServer() : this(null)
        { }

        /// <summary>
        /// Field initializers run before either constructor body, so the default port and thread
        /// name apply unless the three-argument constructor replaces them.
        /// </summary>
        private int m_PlainTextPortNumber = Properties.Settings.Default.Listener_Port;
        private bool m_Running = true;
        private string m_ThreadName = "Serial_ServerThread";


        /// <summary>
        /// Initializes a new instance of the SerialServer class with an optional port number &amp; optional thread name
        /// </summary>
        /// <remarks>
        /// This constructor allows use to open another serial port for the server.
        /// </remarks>
        /// <param name="connectionStore">A list of all the communcation agents attached to this server.</param>
        /// <param name="inPort">A port number to listen on</param>
        /// <param name="inThreadName">The name of the thread.</param>
        public SerialServer(IConnectionStore connectionStore, int inPort, string inThreadName)
        {
            ConnectionBuilder = new ConnectionBuilder();
            m_ConnectionStore = connectionStore;
            m_PlainTextPortNumber = inPort;
            m_ThreadName = inThreadName;
        }

        /// <summary>
        /// Initializes a new instance of the SerialServer class
        /// </summary>
        /// <param name="connectionStore">The list of communication agents.</param>
        public SerialServer(IConnectionStore connectionStore)
        {
            ConnectionBuilder = new ConnectionBuilder();
            m_ConnectionStore = connectionStore;
        }

        /// <summary>
        /// Starts the new listening thread for the serial port.
        /// </summary>
        /// <returns>True if the server was able to successfully start.</returns>
        public bool StartListening()
        {
            return StartListening(m_PlainTextPortNumber);
        }

        /// <summary>
        /// Starts the new listening thread for the serial port with a specified port number.
        /// </summary>
        /// <param name="port">A port number that the server will listen for connections on.</param>
        /// <returns>True if the server was able to successfully start.</returns>
        public bool StartListening(int port)
        {
            try
            {
                // KeepAliveTime is machine-wide and read by the TCP stack at boot, so setting it
                // here affects the next restart and every socket on the machine.
                if (OSInfo.IsXPEmbedded())
                {
                    Microsoft.Win32.RegistryKey key = null;
                    try
                    {
                        // See if the key is as we desire.  We want 10 min (in milliseconds) instead of the XP default of 2 hours.
                        // This allows dead connections to clear out that much faster.
                        int desiredKeepAlive = 600000;
                        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\Tcpip\Parameters", true);
                        // A missing value reads as -1 and is written as 600000 ms, the same as a
                        // differing value.
                        int currentKeepAlive = (int)key.GetValue("KeepAliveTime", -1);
                        if (currentKeepAlive != desiredKeepAlive)
                        {
                            key.SetValue("KeepAliveTime", desiredKeepAlive);
                        }
                    }
                    catch (Exception exception)
                    {
                        // A registry failure is only logged; listening still goes ahead.
                        EngineeringLog.LogEvent(LogManager.Severity.Error, "Unable to update registry with KeepAliveTime\n" + exception.ToString());
                    }
                    finally
                    {
                        if (key != null)
                        {
                            key.Close();
                        }
                    }
                }
                m_Listener = new TcpListener(System.Net.IPAddress.Any, port);
                // The backlog of 10 caps clients waiting to be accepted; further connects may be
                // refused by the OS.
                m_Listener.Start(10);
                // A server that was shut down listens again.
                m_Running = true;
                m_ListenerThread = BrimstoneThread.CreateThread(m_ThreadName,
                                                                     new BrimstoneThread.StartingFunction(ListenForConnections));
                m_ListenerThread.Start();

                // True only means the socket is bound and the thread started; accept errors later
                // on are logged in the loop.
                return true;
            }
            catch (SocketException socketException)
            {
                EngineeringLog.LogEvent(LogManager.Severity.Error,
                                        "Socket is already opened on port " + port + " socket error " + socketException.SocketErrorCode + "\n" + socketException.ToString());
            }
            // Only SocketException is caught here, so other failures propagate to the caller.
            return false;
        }

        /// <summary>
        /// Closes the listening thread &amp; socket.
        /// </summary>
        public void Shutdown()
        {
            // The flag must be cleared before Stop, because Stop makes the blocking accept throw
            // and the loop then checks the flag to exit.
            m_Running = false;
            // Throws NullReferenceException if StartListening never created the listener.
            m_Listener.Stop();
        }

        /// <summary>
        /// Looks for new connections on the listening socket, creates an agent to talk with it.
        /// </summary>
        private void ListenForConnections()
        {
            // Logs the configured port even when StartListening(int) was called with a different
            // one.
            EngineeringLog.LogEvent(LogManager.Severity.Debug, "Start waiting for accepts: " + m_PlainTextPortNumber);

            IConnectionAgent socketContext = null;
            TcpClient socket = null;
            // Each exception is logged and the loop continues, so only Shutdown ends it.
            while (m_Running)
            {
                try
                {
                    socketContext = null;
                    socket = m_Listener.AcceptTcpClient();
                    // Over the limit, the client is accepted and then closed at once, which tells
                    // it the server is full instead of leaving it in the backlog.
                    if (m_ConnectionStore == null || !(m_ConnectionStore.TooManyConnections()))
                    {
                        // Keep-alive lets a silently dropped client be detected and its agent shut
                        // down.
                        socket.Client.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1 );
                        string clientId = socket.Client.RemoteEndPoint.ToString();
                        socketContext = CreateAgent(socket);
                        EngineeringLog.LogEvent(LogManager.Severity.Debug, "New serial client connected: " + clientId);
                    }
                    else
                    {
                        EngineeringLog.LogEvent(LogManager.Severity.Info, "Serial client connection rejected, port: " + m_PlainTextPortNumber);

                        if (socketContext != null)
                        {
                            //extra redundant, but lets cover all bases
                            socketContext.Shutdown();
                        }
                        if (socket != null)
                        {
                            socket.Close();
                            socket = null;
                        }

                        // if there aren't any pending acceptsthen the thread can give up a little time to do 
                        // things.
                        if (!m_Listener.Pending())
                        {
                            // After a rejection with nothing else queued, waiting a second keeps a
                            // client that keeps reconnecting from spinning this thread.
                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (SocketException socketException)
                {
                    EngineeringLog.LogEvent(LogManager.Severity.Error, "Exception while accepting, socket error " + socketException.SocketErrorCode + "\n" + socketException.ToString());
                    if (socketContext != null)
                    {
                        //extra redundant, but lets cover all bases
                        socketContext.Shutdown();
                    }
                    if (socket != null)
                    {
                        socket.Close();
                        socket = null;
                    }
                }
                catch (Exception exception)
                {
                    EngineeringLog.LogEvent(LogManager.Severity.Error, "Unhandled Exception in SerialServer.ListenForConnections.\n" + exception.ToString());

                    if (socketContext != null)
                    {
                        //extra redundant, but lets cover all bases
                        socketContext.Shutdown();
                    }
                    if (socket != null)
                    {
                        socket.Close();
                        socket = null;
                    }
                }
            }

            EngineeringLog.LogEvent(LogManager.Severity.Debug, "Stop Waiting for accepts.");
        }

        /// <summary>
        /// Creates the connection agent for an accepted client.
        /// </summary>
        /// <remarks>
        /// This virtual method is overridden where you'd like the function to return a different
        /// kind of connection agent.
        /// </remarks>
        /// <param name="socket">The accepted client socket.</param>
        /// <returns>The initialized connection agent.</returns>
        public virtual IConnectionAgent CreateAgent(TcpClient socket)
        {
            // RemoteEndPoint as text (address:port) serves as the client id for the agent.
            string clientId = socket.Client.RemoteEndPoint.ToString();
            IConnectionAgent iAgent = ConnectionBuilder.Create(socket.GetStream(), clientId);
            if (m_ConnectionStore != null)
            {
                // The agent is stored before Init, so it counts toward TooManyConnections as soon
                // as it starts reading.
                m_ConnectionStore.AddConnectionAgent(iAgent);
            }

            iAgent.Init();

            return iAgent;
        }
    }
}
