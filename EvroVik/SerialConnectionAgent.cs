using System;
using System.Collections.Generic;
using System.IO;
using Common.Logging;
using EvroVik.Handlers;
using LorbeLio;

namespace EvroVik
{
    /// <summary>
    /// A connection agent interface.
    /// </summary>
    public interface IConnectionAgent
    {
        /// <summary>
        /// Agents raise this when the connection closes, so holders such as the store can release
        /// them.
        /// </summary>
        event EventHandler ClosedEvent;

        /// <summary>Shuts down the serial port connection.</summary>
        void Shutdown();
        /// <summary>Start to read data from the serial port.</summary>
        void Init();
    }

    /// <summary>
    /// Creates connection agents for accepted clients.
    /// </summary>
    public interface IConnectionBuilder
    {
        /// <summary>Creates a connection agent that talks over a stream.</summary>
        /// <param name="stream">The client's network stream.</param>
        /// <param name="clientId">An identifier for the client.</param>
        /// <returns>The new connection agent.</returns>
        IConnectionAgent Create(Stream stream, string clientId);
    }

    /// <summary>
    /// Holds the connection agents attached to a server.
    /// </summary>
    public interface IConnectionStore
    {
        /// <summary>Adds a connection agent to the store.</summary>
        /// <param name="connectionAgent">The agent to add.</param>
        void AddConnectionAgent(IConnectionAgent connectionAgent);

        /// <summary>Determines whether no further connections are allowed.</summary>
        /// <returns>True if the connection limit has been reached.</returns>
        bool TooManyConnections();
    }

    /// <summary>
    /// Talks with one client: reads its messages through a SerialCommunication and hands each to
    /// the handler that answers the message's code.
    /// </summary>
    public class SerialConnectionAgent : IConnectionAgent
    {
        private readonly SerialCommunication m_Communication;
        private readonly IDictionary<KCode, ISerialHandler> m_Handlers;
        private readonly string m_ClientId;

        /// <summary>
        /// Raised once the connection has closed.
        /// </summary>
        public event EventHandler ClosedEvent;

        /// <summary>
        /// Initializes a new instance of the SerialConnectionAgent class.
        /// </summary>
        /// <param name="stream">The client's network stream.</param>
        /// <param name="clientId">An identifier for the client.</param>
        /// <param name="handlers">The handlers by the code they answer.</param>
        public SerialConnectionAgent(Stream stream, string clientId, IDictionary<KCode, ISerialHandler> handlers)
        {
            m_ClientId = clientId;
            m_Handlers = handlers;
            m_Communication = new SerialCommunication(stream);
            m_Communication.Notify += OnNotify;
            m_Communication.ConnectionStateChanged += OnConnectionStateChanged;
        }

        /// <summary>Starts to read the client's messages.</summary>
        public void Init()
        {
            m_Communication.Init();
        }

        /// <summary>Closes the connection.</summary>
        public void Shutdown()
        {
            m_Communication.Disconnect();
        }

        private void OnConnectionStateChanged(SerialCommunication commHandler, bool connected)
        {
            if (!connected)
            {
                EngineeringLog.LogEvent(LogManager.Severity.Debug, "Serial client disconnected: " + m_ClientId);
                EventHandler localEvent = ClosedEvent;
                if (localEvent != null)
                {
                    localEvent(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Answers a message that does not parse, or whose code or subcode no handler knows, with
        /// an error; hands any other to its handler. A message that asked for an acknowledgement
        /// gets one, or a nak after an error.
        /// </summary>
        private void OnNotify(SerialMsg message)
        {
            ISerialHandler handler = null;
            EErrors? error = null;
            if (message.ParseError != ErrSerialCodes.kErrNone)
            {
                error = EErrors.kErrBitError;
            }
            else if (!m_Handlers.TryGetValue(message.Code, out handler))
            {
                error = EErrors.kErrUnknownRequest;
            }
            else if (!handler.IsValidSubCode(message))
            {
                error = EErrors.kSubControlNotFound;
            }

            if (error == null)
            {
                handler.Process(message, m_Communication, null);
                if (!m_Communication.ResetErrorFlag())
                {
                    m_Communication.SendAck(message);
                }
            }
            else
            {
                using (SerialErrorMsg errorMessage = new SerialErrorMsg(message, error.Value, (error == EErrors.kErrBitError) ? message.EncodedMessage : null))
                {
                    m_Communication.Send(errorMessage);
                    m_Communication.SendAck(errorMessage);
                    m_Communication.ResetErrorFlag();
                }
            }
        }
    }
}
