/*
 * Passes only entries whose type is exactly "Maintenance"; a missing type key yields null, which
 * never matches.
 */
using System.Collections.Generic;

namespace Common.Logging
{
    public class MaintenanceLogFilter : ILogFilter
    {
        public bool Allows(IDictionary<string, string> logEntry)
        {
            string entryType;
            logEntry.TryGetValue(LogManager.TypeKey, out entryType);
            return "Maintenance".Equals(entryType);
        }
    }
}
