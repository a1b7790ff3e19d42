namespace Alignment.DuoAlign
{
    /// <summary>
    /// The ISocket represents an object that can communicate with the projector.
    /// </summary>
    public interface ISocket
    {
        /// <summary>
        /// Sends the message to the projector.  This object does not add a trailing carriage return.
        /// </summary>
        /// <param name="message">The message to send; usually ends in a carriage return "\r".</param>
        void Send(string message);

        /// <summary>
        /// Sends the query to the projector.  This object does not add a trailing carriage return.
        /// </summary>
        /// <param name="message">The message to send; usually ends in a carriage return "\r".</param>
        /// <returns>A string representing data received back from the projector.</returns>
        string SendReceive(string message);
    }
}
