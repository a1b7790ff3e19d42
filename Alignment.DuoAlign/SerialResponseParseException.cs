using System;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// The exception that is thrown when the center of the screen cannot be determined from the serial response.
    /// </summary>
    [Serializable()]
    sealed class SerialResponseParseException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SerialResponseParseException"/> class given the serial response.
        /// </summary>
        /// <param name="response">The serial response whose center could not be determined.</param>
        public SerialResponseParseException(string response) :
            base(@"The serial response """ + response + @""" could not be parsed")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialResponseParseException"/> class given the serial response and the inner exception.
        /// </summary>
        /// <param name="response">The serial message whose center could not be determined.</param>
        /// <param name="innerException">The exception that is the cause of the current exception,
        /// or a null reference if no inner exception is specified.</param>
        public SerialResponseParseException(string response, Exception innerException) :
            base(@"The serial response """ + response + @""" could not be parsed", innerException)
        {
        }
    }
}
