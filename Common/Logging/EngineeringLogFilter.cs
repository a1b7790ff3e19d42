/*
 * Passes only entries whose type is "Engineering" and whose severity name parses to a level at or
 * above the threshold. It also remembers the last five passed entries of Warning or higher. The
 * threshold starts at Debug unless one is given, and it can be changed later. The remembered
 * entries come back as a new list in arrival order.
 */
using System.Collections.Generic;

namespace Common.Logging
{
    public class EngineeringLogFilter : ILogFilter
    {
        /// <summary>
        /// This is the cap on the remembered queue: adding a sixth entry drops the oldest.
        /// </summary>
        public const byte MaxNumberOfCachedEntries = 5;
        private int m_logSeverity;
        private LinkedList<IDictionary<string, string>> m_latestEntries;

        public EngineeringLogFilter()
        {
            // The default level is Severity.Debug, so Trace entries are filtered out.
            Initializer((int)LogManager.Severity.Debug);
        }

        public EngineeringLogFilter(int logSeverity)
        {
            Initializer(logSeverity);
        }

        private void Initializer(int logSeverity)
        {
            m_logSeverity = logSeverity;
            m_latestEntries = new LinkedList<IDictionary<string, string>>();
        }

        public bool Allows(IDictionary<string, string> logEntry)
        {
            bool isEngineeringEntry = false;
            bool existsSeverityKey = false;
            bool allows = false;
            string outStr;

            if (logEntry.TryGetValue(LogManager.TypeKey, out outStr))
            {
                isEngineeringEntry = ("Engineering".Equals(outStr));
                if (isEngineeringEntry)
                {
                    if (logEntry.TryGetValue(LogManager.SeverityKey, out outStr))
                    {
                        existsSeverityKey = true;
                        // Enum.Parse takes the exact member name, such as "Warning" → 4, or a
                        // numeric string; any other text throws out of Allows.
                        int entrySeverityLevel = (int)System.Enum.Parse(typeof(LogManager.Severity), outStr);
                        if (entrySeverityLevel >= m_logSeverity)
                        {
                            allows = true;
                            // Warning is 4, so entries at Warning, Error, Clear, Ok or Maintenance
                            // are cached.
                            if (entrySeverityLevel >= (int)LogManager.Severity.Warning)
                            {
                                m_latestEntries.AddLast(logEntry);

                                // With five entries cached, a sixth makes Count 6 and the
                                // first-added entry is removed, so the newest five remain.
                                if (m_latestEntries.Count > MaxNumberOfCachedEntries)
                                {
                                    m_latestEntries.RemoveFirst();
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // An entry with no type key is reported on the console and rejected. An entry
                // whose type is other than "Engineering" is rejected silently.
                System.Console.WriteLine("EngineeringLogFileWriter error, log entry :" + logEntry + " does not contain a type");
            }

            // An entry passes only when all three hold; a missing severity key rejects it even
            // when the threshold is Trace.
            return (isEngineeringEntry && existsSeverityKey && allows);
        }

        public ICollection<IDictionary<string, string>> GetLatestEntries()
        {
            // The list is new, so callers can change it without touching the queue, but the
            // dictionaries inside are the same objects.
            IList<IDictionary<string, string>> list = new List<IDictionary<string, string>>();

            foreach (IDictionary<string, string> entry in m_latestEntries)
            {
                list.Add(entry);
            }

            while (list.Count > MaxNumberOfCachedEntries)
            {
                list.RemoveAt(0);
            }

            return list;
        }

        public void SetLogSeverity(int logSeverity)
        {
            m_logSeverity = logSeverity;
        }

        public int GetLogSeverity()
        {
            return m_logSeverity;
        }
    }
}
