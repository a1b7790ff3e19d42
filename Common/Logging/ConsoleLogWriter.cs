namespace Common.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Writes log entries to the console.
    /// </summary>
    public class ConsoleLogWriter : ILogWriter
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
        /// Initializes a new instance of the <see cref="ConsoleLogWriter"/> class.
        /// </summary>
        public ConsoleLogWriter()
            : this(5)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleLogWriter"/> class.
        /// </summary>
        /// <param name="callStackDepth">
        /// The depth of the stackframe.  This depends on how deep you hide your call.
        /// </param>
        public ConsoleLogWriter(int callStackDepth)
        {
            // A negative depth leaves the field at zero.
            if (callStackDepth >= 0)
            {
                this.m_callstackDepth = callStackDepth;
            }

            this.Filter = OSInfo.ConsoleWriterFilter;
        }

        /// <summary>
        /// Gets the Filter for the log writer.
        /// </summary>
        public string Filter { get; private set; }

        /// <summary>
        /// The write implementation for the console log handler.
        /// </summary>
        /// <param name="logEntries">The different key-value pairs that contain the log information.</param>
        public void Write(IDictionary<string, string> logEntries)
        {
            if (logEntries != null)
            {
                bool publishLogMessage = true;
                string severity = null;

                string msgString;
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

                if (publishLogMessage)
                {
                    // Throws ArgumentOutOfRangeException if the stack is shallower than the depth.
                    StackFrame sFrame = new StackFrame(this.m_callstackDepth, true);

                    StringBuilder sb = new StringBuilder();

                    string sFile = sFrame.GetFileName();
                    int sLine = sFrame.GetFileLineNumber();

                    // Required on some systems where paths return null.
                    if (null == sFile)
                    {
                        sFile = "unknown file";
                    }

                    string strTime;
                    if (!logEntries.TryGetValue("time", out strTime))
                    {
                        strTime = DateTime.Now.ToString("HHmmss.fff", CultureInfo.InvariantCulture);
                    }
                    
                    logEntries.TryGetValue("severity", out severity);
                    sb.Append(severity + " - " + sFile + " (" + sLine.ToString(CultureInfo.InvariantCulture) + "): " + strTime + "; " + severity + ": " + msgString);
                    Console.WriteLine(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Gets the LogWriterType.
        /// </summary>
        public LogWriterTypes LogWriterType
        {
            get { return LogWriterTypes.ConsoleLogWriter; }
        }
    }
}
