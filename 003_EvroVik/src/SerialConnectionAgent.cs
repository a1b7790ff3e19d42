using System;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using Common.Logging;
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
    /// Called with true when the connection comes up and false when it goes down.
    /// </summary>
    public delegate void ConnectionStateChangedHandler(SerialCommunication com, bool connected);
}
