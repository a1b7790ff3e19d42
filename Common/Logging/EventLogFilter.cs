namespace Common.Logging
{
    using System.Collections.Generic;
    
    /// <summary>
    /// Event log filter.
    /// </summary>
    public class EventLogFilter : ILogFilter
    {
        /// <summary>
        /// The number of event log entries to cache.
        /// </summary>
        public const byte MaxNumberOfCachedEntries = 5;

        /// <summary>
        /// Linked list of latest entries cache.
        /// </summary>
        private LinkedList<IDictionary<string, string>> m_latestEntries = new LinkedList<IDictionary<string, string>>();

        /// <summary>
        /// Determines if the log entry is allowed.
        /// </summary>
        /// <param name="logEntry">Log entry to test.</param>
        /// <returns>True if the log entry is allowed.</returns>
        public bool Allows(IDictionary<string, string> logEntry)
        {
            string logType;
            // A missing key leaves the value null.
            logEntry.TryGetValue("logtype", out logType);

            string severity;
            logEntry.TryGetValue("severity", out severity);

            // Only entries whose log type is exactly "Event" pass.
            bool logEntryAllowed = "Event".Equals(logType);

            if (logEntryAllowed)
            {
                // Throws ArgumentNullException when an Event entry has no severity.
                int iSeverity = (int)System.Enum.Parse(typeof(LogManager.Severity), severity);

                //// We don't want to cache event logs with a severity of debug, info, or maintenenance.
                if ((iSeverity >= (int)LogManager.Severity.Notice)
                    && (iSeverity != (int)LogManager.Severity.Maintenance))
                {
                    this.m_latestEntries.AddLast(logEntry);

                    // Holds at most five entries; the oldest is dropped first.
                    if (this.m_latestEntries.Count > MaxNumberOfCachedEntries)
                    {
                        this.m_latestEntries.RemoveFirst();
                    }
                }
            }

            return logEntryAllowed;
        }

        /// <summary>
        /// Gets the latest cached entries.
        /// </summary>
        /// <returns>Collection of latest log entries.</returns>
        public ICollection<IDictionary<string, string>> GetLatestEntries()
        {
            IList<IDictionary<string, string>> result = new List<IDictionary<string, string>>();

            foreach (IDictionary<string, string> singleEntry in this.m_latestEntries)
            {
                result.Add(singleEntry);
            }
            
            // Trims to the cache size again, keeping the newest entries.
            while (result.Count > MaxNumberOfCachedEntries)
            {
                result.RemoveAt(0);
            }

            return result;
        }

        /// <summary>
        /// Clear the latest log entries.
        /// </summary>
        public void ClearLatestEntries()
        {
            this.m_latestEntries.Clear();
        }
    }
}
