/*
 * Base class that owns the sockets to one fixed projector and to any number of unfixed projectors,
 * each unfixed socket kept with the address text it came from. Derived classes supply how a socket
 * is opened and what must happen before sockets close. Connect and Disconnect move between two
 * states, told apart only by whether the fixed socket is set, and the socket accessors throw when
 * disconnected.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Alignment.DuoAlign
{
    public abstract class ProjectorsConnector<TSocket>
        where TSocket : class, ISocket, IDisposable
    {
        private TSocket fixedSocket = null;
        private ICollection<KeyValuePair<string, TSocket>> unfixed = new LinkedList<KeyValuePair<string, TSocket>>();

        protected abstract TSocket CreateSocket(IPAddress ipAddress, TimeSpan timeout);

        protected abstract void PrepareForDisconnection();

        /// <summary>
        /// Rethrows a bad address as a FormatException that quotes the offending text, keeping the
        /// parser's exception as the inner one; duplicate addresses are not checked.
        /// </summary>
        public void AddIPAddress(ICollection<KeyValuePair<string, IPAddress>> collection, string text)
        {
            if (null == collection) { throw new ArgumentNullException("collection"); }

            try
            {
                collection.Add(new KeyValuePair<string, IPAddress>(text, IPAddress.Parse(text)));
            }
            catch (FormatException exception)
            {
                throw new FormatException("\"" + text + "\" is not a valid IP address.", exception);
            }
        }
        
        public event EventHandler ConnectedEvent = (s, e) => { };

        public event EventHandler DisconnectingEvent = (s, e) => { };

        public bool IsConnected
        {
            get
            {
                return null != this.fixedSocket;
            }
        }

        public void Close()
        {
            if (this.IsConnected)
            {
                this.Disconnect();
            }
        }

        public ISocket FixedSocket
        {
            get
            {
                this.EnsureConnected();
                return this.fixedSocket;
            }
        }

        /// <summary>
        /// Builds a new collection on each call, so callers cannot change the stored list through
        /// it; the sockets themselves are shared.
        /// </summary>
        public ICollection<TextAndSocket> Unfixed
        {
            get
            {
                this.EnsureConnected();
                ICollection<TextAndSocket> collection = new LinkedList<TextAndSocket>();
                foreach (var kvp in this.unfixed)
                {
                    collection.Add(new TextAndSocket(kvp.Key, kvp.Value));
                }

                return collection;
            }
        }

        public void Connect(TimeSpan timeout, string fixedToParse, ICollection<string> unfixedToParse)
        {
            if (this.IsConnected) { throw new InvalidOperationException("Projectors are already connected"); }

            if (unfixedToParse == null) { throw new ArgumentNullException("unfixedToParse"); }
            if (unfixedToParse.Count == 0) { throw new MissingIPAddressException(); }

            // All addresses are parsed before any socket opens, so bad text fails without a
            // connection attempt. A bad fixed address throws the parser's own FormatException, not
            // the wrapped one used for unfixed text.
            IPAddress fixedAddress = IPAddress.Parse(fixedToParse);

            ICollection<KeyValuePair<string, IPAddress>> unfixedAddresses = new LinkedList<KeyValuePair<string, IPAddress>>();
            foreach (string text in unfixedToParse)
            {
                this.AddIPAddress(unfixedAddresses, text);
            }

            // If this call throws, the fixed socket stays null and the connector is still
            // disconnected.
            this.fixedSocket = this.CreateSocket(fixedAddress, timeout);
            try
            {
                foreach (KeyValuePair<string, IPAddress> textAndAddress in unfixedAddresses)
                {
                    this.unfixed.Add(new KeyValuePair<string, TSocket>(textAndAddress.Key, this.CreateSocket(textAndAddress.Value, timeout)));
                }
            }
            catch
            {
                // A failure opening any unfixed socket closes the fixed socket and every unfixed
                // one already opened, without raising either DisconnectingEvent or ConnectedEvent.
                this.PrepareForDisconnection();
                this.DisconnectAllSockets();

                throw;
            }
            
            this.ConnectedEvent(this, new EventArgs());
        }

        public void Disconnect()
        {
            this.EnsureConnected();
            // The preparation step and the DisconnectingEvent listeners both run while every
            // socket is still open.
            this.PrepareForDisconnection();
            this.DisconnectingEvent(this, new EventArgs());
            this.DisconnectAllSockets();
        }

        private void EnsureConnected()
        {
            if (!this.IsConnected) { throw new InvalidOperationException("Projectors are already disconnected"); }
        }

        private void DisconnectAllSockets()
        {
            this.fixedSocket.Dispose();
            this.fixedSocket = null;
            foreach (var kvp in this.unfixed)
            {
                var socket = kvp.Value;
                socket.Dispose();
            }

            this.unfixed.Clear();
        }
    }
}
