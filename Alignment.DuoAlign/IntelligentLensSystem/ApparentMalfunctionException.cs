using System;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
    /// <summary>
    /// This exception to be thrown when the actual positions of the dots differs substantially from expected such that it appears that either
    /// the projector moved or the ILS is not responding as expected.
    /// </summary>
    [Serializable()]
    sealed class ApparentMalfunctionException : Exception
    {
        /// <summary>
        /// Both constructors share this message; only the inner exception differs.
        /// </summary>
        const string message = "Alignment failed because either the camera has moved or the ILS is not responding as expected.";

        /// <summary>
        /// Initializes a new instance of the <see cref="ApparentMalfunctionException"/> class.
        /// </summary>
        public ApparentMalfunctionException() :
            base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApparentMalfunctionException"/> class; specifies an inner exception.
        /// </summary>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public ApparentMalfunctionException(Exception innerException) :
            base(message, innerException)
        {
        }
    }
}
