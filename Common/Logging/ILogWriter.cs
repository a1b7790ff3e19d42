using System.Collections.Generic;

namespace Common.Logging
{
    /// <summary>
    /// Receives every entry that LogManager logs.
    /// </summary>
    public interface ILogWriter
    {
        void Write(IDictionary<string, string> logEntries);

        LogWriterTypes LogWriterType { get; }
    }
}
