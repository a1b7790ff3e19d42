/*
 * Fills in a log entry and passes it to LogManager.Instance: it adds Info severity when none is
 * given and an "origin" naming the source thread. That origin is the thread's "origin" data slot
 * when it is set and non-empty, otherwise the thread name, otherwise "System: " plus the managed
 * thread id.
 */
namespace Common.Logging
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    
    /// <summary>
    /// Logging base class.
    /// </summary>
    public abstract class BaseLog
    {
        /// <summary>
        /// Set of logging data.
        /// </summary>
        /// <param name="logEntries">Dictionary of logging key-values.</param>
        protected static void Log(IDictionary<string, string> logEntries)
        {
            string originatingThread = Thread.CurrentThread.Name;
            if (null == originatingThread)
            {
                originatingThread = "System: " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);
            }

            if (!logEntries.ContainsKey("severity"))
            {
                logEntries.Add("severity", LogManager.Severity.Info.ToString());
            }

            object origin = Thread.GetData(Thread.GetNamedDataSlot("origin"));
            if (origin != null && !string.IsNullOrEmpty(origin.ToString()))
            {
                originatingThread = origin.ToString();
            }

            // The caller's dictionary is changed in place; a Dictionary that already holds
            // "origin" makes Add throw.
            logEntries.Add("origin", originatingThread);

            LogManager.Instance.Log(logEntries);
        }
    }
}
