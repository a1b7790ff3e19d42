using System.Collections.Generic;

namespace Common.Logging
{
    /// <summary>
    /// Decides which entries a writer keeps.
    /// </summary>
    public interface ILogFilter
    {
        bool Allows(IDictionary<string, string> logEntry);
    }
}
