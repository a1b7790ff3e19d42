/*
 * Accepts every entry, including entries with no type or severity.
 */
using System.Collections.Generic;

namespace Common.Logging
{
    public class PassAllLogFilter : ILogFilter
    {
        public bool Allows(IDictionary<string, string> logEntry)
        {
            return true;
        }
    }
}
