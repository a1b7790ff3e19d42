/*
 * Times a block of code. The constructor logs the start and records Environment.TickCount, and
 * Dispose logs the elapsed milliseconds, so the object is meant to wrap the block in a using
 * statement.
 */
using System;
using Common.Logging;

namespace Common.DebugLib
{
    public class ScopeTrace : IDisposable
    {
        private int m_StartTime;
        private Object m_ContextName;

        public ScopeTrace(Object name)
        {
            m_ContextName = name;
            m_StartTime = Environment.TickCount;
            EngineeringLog.LogEvent(LogManager.Severity.Warning, String.Format("Scope Trace Starting: {0}", m_ContextName.ToString()));
        }

        public void Dispose()
        {
            int endTime = Environment.TickCount;
            // Milliseconds between the two tick counts, made non-negative.
            int totalTime = Math.Abs(endTime - m_StartTime);
            EngineeringLog.LogEvent(LogManager.Severity.Info, String.Format("Scope Trace {0} took {1} ms", m_ContextName.ToString(), totalTime));
        }
    }
}
