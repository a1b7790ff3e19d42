/*
 * An exception type for debug failures that carries a message and, optionally, the exception
 * behind it.
 */
using System;

namespace Common.DebugLib
{
    /// <summary>
    /// Thrown by StdDebug.ThrowException.
    /// </summary>
    [Serializable]
    public class DebugException : Exception
    {
        public DebugException(string description)
            : base(description)
        {
        }

        public DebugException(string description, Exception innerException)
            : base(description, innerException)
        {
        }
    }
}
