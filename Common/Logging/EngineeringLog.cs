namespace Common.Logging
{
    using System.Collections.Generic;
    
    /// <summary>
    /// Engineering log logging class.
    /// </summary>
    public sealed class EngineeringLog : BaseLog
    {
        /// <summary>
        /// Engineering log tag.
        /// </summary>
        public const string Tag = "Engineering";

        /// <summary>
        /// Prevents a default instance of the <see cref="EngineeringLog"/> class from being created.
        /// </summary>
        private EngineeringLog()
        {
        }

        /// <summary>
        /// Logging event to system.
        /// </summary>
        /// <param name="severity">Severity level of communication.</param>
        /// <param name="message">Message to log.</param>
        public static void LogEvent(LogManager.Severity severity, string message)
        {
            IDictionary<string, string> logCollection = new Dictionary<string, string>();

            logCollection.Add("logtype", EngineeringLog.Tag);
            // Throws NullReferenceException on a null message.
            logCollection.Add("message", message.Trim());
            logCollection.Add("severity", severity.ToString());

            // Passes through BaseLog, which adds the origin before handing the entry to
            // LogManager.
            EngineeringLog.Log(logCollection);
        }

        /// <summary>
        /// Log a critical (error) engineering event.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public static void loge(string message)
        {
            EngineeringLog.LogEvent(LogManager.Severity.Error, message);
        }

        /// <summary>
        /// Log a warning engineering event.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public static void logw(string message)
        {
            EngineeringLog.LogEvent(LogManager.Severity.Warning, message);
        }

        /// <summary>
        /// Log a info engineering event.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public static void logi(string message)
        {
            EngineeringLog.LogEvent(LogManager.Severity.Info, message);
        }

        /// <summary>
        /// Log a notice (debug) engineering event.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public static void logn(string message)
        {
            EngineeringLog.LogEvent(LogManager.Severity.Notice, message);
        }

        /// <summary>
        /// Log a debug engineering event.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public static void logd(string message)
        {
            EngineeringLog.LogEvent(LogManager.Severity.Debug, message);
        }

        /// <summary>
        /// Log a trace (debug) engineering event.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public static void logt(string message)
        {
            EngineeringLog.LogEvent(LogManager.Severity.Trace, message);
        }
    }
}
