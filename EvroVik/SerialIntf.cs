using LorbeLio;

namespace EvroVik
{
	/// <summary>
	/// Represents a delegate for a notification message.
	/// </summary>
	public delegate void NotifyHandler(SerialMsg msg);

    /// <summary>
    /// Represents a delegate for an out of band message.
    /// </summary>
    public delegate void OutOfBandHandler(byte[] msg);

    /// <summary>
    /// Represents an object that can send serial messages.
    /// </summary>
    public interface ISendZenrolioSerial
    {
        /// <summary>Sends a serial message.</summary>
        /// <param name="message">The message to send.</param>
        void Send(SerialMsg message);
    }

    /// <summary>
    /// Represents an object that exchanges KLV messages; handlers are handed one beside the serial port.
    /// </summary>
    public interface ISendReceiveKlv
    {
    }
}
