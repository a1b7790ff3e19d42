using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using LorbeLio;
using Common.Logging;
using System.Collections.Generic;
using Common;
using System.Net.NetworkInformation;

namespace EvroVik
{
    public delegate void ConnectionStateChangedHandler(SerialCommunication commHandler, bool connected);

    public class SerialCommunication:ISendZenrolioSerial, IDisposable
    {
        private object m_StreamLockObject = new object();
        private Thread m_ReaderThread;
        private Stream m_Stream;
        private bool m_Running;
        private bool m_ErrorMsgSent = false;

        /// <summary>
        /// Notify event that other objects can subscribe to.
        /// </summary>
        public event NotifyHandler Notify;

        /// <summary>
        /// Out-of-band notify event that other objects can subscribe to.
        /// </summary>
        public event OutOfBandHandler OutOfBandNotify;

        /// <summary>
        /// Event when a connection state changes.
        /// </summary>
        public event ConnectionStateChangedHandler ConnectionStateChanged;

        /// <summary>
        /// Performs a notification to the subscribed objects.
        /// </summary>
        protected virtual void OnNotify(SerialMsg message)
        {
            // Copying the delegate first means a subscriber removed after the null check cannot
            // cause a null call.
            NotifyHandler localEvent = Notify;
            if (localEvent != null)
            {
                localEvent(message);
            }
        }

        /// <summary>
        /// Performs a notification to the subscribed objects.
        /// </summary>
        protected virtual void OnOutOfBandNotify(byte[] message)
        {
            OutOfBandHandler localEvent = OutOfBandNotify;
            if (localEvent != null)
            {
                localEvent(message);
            }
        }

        /// <summary>
        /// Raises the connection state changed event.
        /// </summary>
        protected void OnConnectionStateChanged(Boolean connected)
        {
            ConnectionStateChangedHandler localEvent = ConnectionStateChanged;
            if (localEvent != null)
            {
                localEvent(this, connected);
            }
        }

        /// <summary>
        /// Initializes with the associated stream.
        /// </summary>
        public SerialCommunication(Stream stream)
        {
            // This object takes ownership of the stream and closes it when disconnected or when
            // the reader stops.
            m_Stream = stream;
        }

        /// <summary>
        /// Spawns the background thread.
        /// </summary>
        public void Init()
        {
            m_Running = true;
            // Starts the single reader that raises all three events from its own thread.
            m_ReaderThread = BrimstoneThread.CreateThread("SerialCommunication_Reader ", new BrimstoneThread.StartingFunction(this.ReadFromSocket));
            m_ReaderThread.Start();
        }

        /// <summary>
        /// Stops the background threads and closes the stream.
        /// </summary> 
        public virtual void Disconnect()
        {
            lock (m_StreamLockObject)
            {
                m_Running = false;
                
                if ((m_ReaderThread != null) && (m_ReaderThread.ThreadState == ThreadState.Running))
                {
                    // Waits at most 500 ms, then closes the stream whether or not the reader has
                    // finished.
                    m_ReaderThread.Join(500);
                }
                m_ReaderThread = null;
                CloseStream();
            }
        }

        /// <summary>
        /// Closes the stream.
        /// </summary> 
        private void CloseStream()
        {
            // Monitor locks are reentrant, so Disconnect can call this while already holding the
            // same lock.
            lock (m_StreamLockObject)
            {
                // The null check lets both Disconnect and the reader's finally block call this, in
                // either order.
                if (m_Stream != null)
                {
                    m_Stream.Close();
                    m_Stream = null;
                }
            }
        }

        /// <summary>
        /// Continuously responds as it deserializes messages it reads from the network.
        /// </summary> 
        private void ReadFromSocket()
        {
            SerialMsgFormatter deserializer = new SerialMsgFormatter();
            try
            {
                // The loop also ends when CloseStream nulls the stream, so a Disconnect from
                // another thread stops reading after the current message.
                while (m_Running && (m_Stream != null))
                {
                    /* get serial msg from deserialization */
                    Object deserializedObj = deserializer.Deserialize(m_Stream);
                    if (deserializedObj != null)
                    {
                        SerialMsg serialMsg = deserializedObj as SerialMsg;
                        if (serialMsg != null)
                        {
                            OnNotify(serialMsg);
                        }
                        else
                        {
                            // Results that are neither a SerialMsg nor a byte array are dropped
                            // without an event.
                            byte[] oobMsg = deserializedObj as byte[];
                            if (oobMsg != null)
                            {
                                OnOutOfBandNotify(oobMsg);
                            }
                        }
                    }
                    else
                    {
                        // A null result from the deserializer ends the loop, and the finally block
                        // then reports the connection as lost.
                        m_Running = false;
                    }
                }
            }
            catch (SocketException sock_e)
            {
                EngineeringLog.LogEvent(LogManager.Severity.Error, "Socket Exception in SerialCommunication.ReadFromSocket: " + sock_e.SocketErrorCode + "\n" + sock_e.ToString());
            }
            catch (IOException io_e)
            {
                // This is a NORMAL occurrence - when the socket is closed, this routine will get here. Ignore it.
                EngineeringLog.LogEvent(LogManager.Severity.Info, "SerialHandler socket closed: " + io_e.Message);
            }
            catch (System.Exception except)
            {
                EngineeringLog.LogEvent(LogManager.Severity.Error, "Unhandled Exception in SerialCommunication.ReadFromSocket\n" + except.ToString());
            }
            finally
            {
                // A finally block runs on every exit path, so listeners get one "disconnected"
                // event on the reader thread each time the loop stops. That covers Disconnect, a
                // null read and any exception.
                OnConnectionStateChanged(false);

                EngineeringLog.LogEvent(LogManager.Severity.Info, "Stopping Thread: " + Thread.CurrentThread.Name);

                CloseStream();
                if (deserializer != null)
                    deserializer.Dispose();
            }
        }

        /// <summary>
        /// Sends a serial msg.
        /// </summary> 
        public void Send(SerialMsg message)
        {
            // Once the stream is closed, messages are logged and not sent.
            if (m_Stream == null)
            {
                EngineeringLog.LogEvent(LogManager.Severity.Error, "SerialCommunication:Send(SerialMsg message) (m_Stream == null).");
                return;
            }

            SerialMsgFormatter formatter = new SerialMsgFormatter();
            formatter.Serialize(m_Stream, message);

            // Is this an Error Message?  Then set ResetError Flag, so we reset it before sending the next message.
            if (message is SerialErrorMsg)
                m_ErrorMsgSent = true;

        } // end Send()

        /// <summary>
        /// Sends a serial msg list.
        /// </summary> 
        public void Send(List<SerialMsg> message)
        {
            if (m_Stream == null)
            {
                EngineeringLog.LogEvent(LogManager.Severity.Error, "SerialCommunication:Send(List<SerialMsg> message) (m_Stream == null).");
                return;
            }

            SerialMsgFormatter formatter = new SerialMsgFormatter();
            formatter.Serialize(m_Stream, message);
        }

        /// <summary>
        /// Sends an ack for a serial msg.
        /// </summary> 
        public void SendAck(SerialMsg message)
        {
            if (m_Stream == null)
            {
                EngineeringLog.LogEvent(LogManager.Severity.Error, "SerialCommunication:SendAck(SerialMsg message) (m_Stream == null).");
                return;
            }

            SerialMsgFormatter formatter = new SerialMsgFormatter();
            formatter.SerializeAck(m_Stream, message);
        }

        
        /// <summary>
        /// Checks to see if the error flag has been set.  If it has, the flag gets reset as well!
        /// </summary> 
        public bool ResetErrorFlag()
        {
            // This is a read-and-clear. A second call returns false until another SerialErrorMsg
            // is sent.
            Boolean returnvalue = m_ErrorMsgSent;
            m_ErrorMsgSent = false;
            return returnvalue;
        }

        #region IDisposable Members
        public void Dispose()
        {
            this.Dispose(true);
            // Take object out of the finalization queue 
            // of the garbage collector. Then we don't need to call Finalize.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose event
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // No finalizer is declared, so only the disposing path does any work.
            if (disposing)
            {
                this.Disconnect();
            }
        }
        #endregion
    }
}
