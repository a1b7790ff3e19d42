/*
 * Exception with a fixed message telling the user to enter and test projector IP addresses in the
 * GUI; Connect throws it when no unfixed addresses are given.
 */
using System;

namespace Alignment.DuoAlign
{
    [Serializable]
    public sealed class MissingIPAddressException : Exception
    {
        private const string message = "One of the IP addresses is missing from the settings.  " +
                                       "You must first run the DuoAlign GUI, " +
                                       "enter valid IP addresses, " +
                                       "and successfully connect to the projectors";

        public MissingIPAddressException() : base(message) { }

        public MissingIPAddressException(Exception innerException) : base(message, innerException) { }
    }
}
