namespace Common.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Log event arguments.
    /// </summary>
    public class RemoteClientLogEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteClientLogEventArgs"/> class.
        /// </summary>
        /// <param name="inLogString">Log string.</param>
        public RemoteClientLogEventArgs(string inLogString)
        {
            this.LogString = inLogString;
        }

        /// <summary>
        /// Gets the log string.
        /// </summary>
        public string LogString { get; private set; }
    }

    /// <summary>
    /// Log handling of remote clients.
    /// </summary>
    public class RemoteClientLogHandler : ILogWriter
    {
        /// <summary>
        /// Default value for unknown values.
        /// </summary>
        protected const string Unknown = "UNKNOWN";

        /// <summary>
        /// The callstack depth.
        /// </summary>
        private int m_callstackDepth;

        /// <summary>
        /// Event for log ready.
        /// </summary>
        public event EventHandler<RemoteClientLogEventArgs> LogEventReady;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteClientLogHandler"/> class.
        /// </summary>
        public RemoteClientLogHandler()
            : this(new PassAllLogFilter())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteClientLogHandler"/> class.
        /// </summary>
        /// <param name="filter">Log filter.</param>
        public RemoteClientLogHandler(ILogFilter filter)
        {
            // Skips five frames so the reported file and line belong to the caller of the logging
            // API.
            m_callstackDepth = 5;
            this.Filter = filter;
        }

        /// <summary>
        /// Gets the Filter.
        /// </summary>
        public ILogFilter Filter { get; protected set; }

        /// <summary>
        /// The write implementation for the remote client log handler.
        /// </summary>
        /// <param name="logEntries">The different key-value pairs that contain the log information.</param>
        public void Write(IDictionary<string, string> logEntries)
        {
            bool publishLogMessage = false;
            string severity = null;
            string msgString = null;

            if (logEntries != null)
            {
                // The filter is applied first; an entry it rejects is never published.
                if (this.Filter.Allows(logEntries))
                {
                    publishLogMessage = true;

                    // MESSAGE
                    if (!logEntries.TryGetValue("message", out msgString))
                    {
                        msgString = Unknown;
                        publishLogMessage = false;      // No message found.  Ignore this log.
                    }

                    if (publishLogMessage)
                    {

                        // LOG TYPE
                        string logType;
                        bool ret = logEntries.TryGetValue("logtype", out logType);

                        if (ret)
                        {
                            bool integratorLog;
                            integratorLog = EngineeringLog.Tag.Equals(logType);
                            if (integratorLog)
                            {
                                /////////////////////////////////////////////
                                // INTEGRATOR
                                /////////////////////////////////////////////
                                publishLogMessage = true;

                                if (!logEntries.TryGetValue("severity", out severity))
                                {
                                    severity = null;
                                    publishLogMessage = true;
                                }
                                else
                                {
                                    // Throws ArgumentException if the severity text is not a
                                    // Severity name.
                                    int iSeverity = (int)Enum.Parse(typeof(LogManager.Severity), severity);

                                    if (iSeverity >= Convert.ToInt32(LogManager.Severity.Warning))
                                    {
                                        publishLogMessage = true;
                                    }
                                    else
                                    {
                                        publishLogMessage = true;
                                    }
                                }
                            }
                            else if ("Event" == logType)
                            {
                                /////////////////////////////////////////////
                                // EVENT LOG
                                /////////////////////////////////////////////
                                if (logEntries.TryGetValue("severity", out severity))
                                {
                                    // An entry with severity Ok is dropped for Event logs.
                                    if (severity == LogManager.Severity.Ok.ToString())
                                    {
                                        // Having matching "ok" messages is confusing.  They're treated as
                                        // conditions, as long as the condition exists the "not ok" timestamp
                                        // is written out.  If somewhere in this escape sequence a "not true"
                                        // state is detected, then the "ok" timestamp is written out.
                                        publishLogMessage = false; // Do not output "ok" severities.
                                    }
                                    else
                                    {
                                        publishLogMessage = true;
                                    }
                                }
                                else
                                {
                                    // Could not find severity. Bug?  Assume true and Log event anyway.
                                    publishLogMessage = true;
                                }
                            }
                            else if ("Operational" == logType)
                            {
                                /////////////////////////////////////////////
                                // OPERATIONAL
                                /////////////////////////////////////////////
                                publishLogMessage = true;
                            }
                            else if ("Maintenance" == logType)
                            {
                                /////////////////////////////////////////////
                                // MAINTENANCE
                                /////////////////////////////////////////////
                                publishLogMessage = true;
                            }
                            else if ("Security" == logType)
                            {
                                /////////////////////////////////////////////
                                // SECURITY
                                /////////////////////////////////////////////
                                publishLogMessage = false;  // DO NOT LOG ME, SECURITY LOG.
                            }
                            else
                            {
                                // LOG NOT SUPPORTED.
                            }
                        }
                        else
                        {
                            // by default if no type is given write the log out.
                            publishLogMessage = true;
                        }
                    }
                }

                // Log the event.
                if (publishLogMessage)
                {
                    // Throws ArgumentOutOfRangeException if the stack is shallower than the depth.
                    StackFrame sFrame = new StackFrame(m_callstackDepth, true);

                    StringBuilder sb = new StringBuilder();

                    string sFile = sFrame.GetFileName();
                    int sLine = sFrame.GetFileLineNumber();
                    
                    //// Required on some systems where paths return null.
                    if (null == sFile)
                    {
                        sFile = "unknown file";
                    }

                    string strTime;
                    // With no time entry, the current local time is used, for example 143005.250.
                    if (!logEntries.TryGetValue("time", out strTime))
                    {
                        strTime = DateTime.Now.ToString("HHmmss.fff", CultureInfo.InvariantCulture);
                    }
                    
                    logEntries.TryGetValue("severity", out severity);

                    // Severity appears both before the file name and again before the message.
                    sb.Append(severity + " - " + sFile + " (" + sLine.ToString(CultureInfo.InvariantCulture) + "): " + strTime + "; " + severity + ": " + msgString);

                    // The string is only delivered when a subscriber is attached.
                    if (this.LogEventReady != null)
                    {
                        this.LogEventReady(this, new RemoteClientLogEventArgs(sb.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Gets the log writer type.
        /// </summary>
        public LogWriterTypes LogWriterType
        {
            get { return LogWriterTypes.RemoteLogHandler; }
        }
    }
}
