/*
 * A single shared hub that stamps each entry with a UTC time when it has none, then hands it to
 * every registered writer. All access to the writer list goes through one lock. Writers are added,
 * looked up by their type tag, removed, and disposed in Shutdown under that lock. Some calls reach
 * into particular writers: the engineering writer's filter holds the adjustable severity, and the
 * event writer's filter holds recent entries. DeleteLogs clears that cache, then retries emptying
 * the log folders.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;

namespace Common.Logging
{
    public sealed class LogManager
    {
        /// <summary>
        /// Filters compare the ordinal values, Trace 0 through Maintenance 8, so reordering members
        /// changes which entries pass a threshold.
        /// </summary>
        public enum Severity : int
        {
            Trace,
            Debug,
            Info,
            Notice,
            Warning,
            Error,
            Clear,
            Ok,
            Maintenance
        };

        public const string TypeKey = "logtype";
        public const string MessageKey = "message";
        public const string Origin = "origin";
        public const string SeverityKey = "severity";
        public const string DateTimeKey = "time";

        /// <summary>
        /// Created once when the type initializes; the private constructor means Instance is the
        /// only way in.
        /// </summary>
        private static readonly LogManager instance = new LogManager();

        private List<ILogWriter> logWriters;

        private LogManager()
        {
            logWriters = new List<ILogWriter>();
        }

        public void Log(IDictionary<string, string> logEntries)
        {
            // The lock is held through every Write, so writers run one at a time, and a slow
            // writer also blocks registration and lookups.
            lock (((ICollection)logWriters).SyncRoot)
            {
                // The time key is added to the caller's own dictionary, so every writer, and the
                // caller afterwards, sees the same stamp.
                if (!logEntries.ContainsKey(DateTimeKey))
                {
                    string entry = FormatDateTime.AsLogEntry(System.DateTime.UtcNow);
                    logEntries.Add(DateTimeKey, entry);
                }
                foreach (ILogWriter logWriter in logWriters)
                {
                    logWriter.Write(logEntries);
                }
            }
        }

        public void AddLogWriter(ILogWriter logWriter)
        {
            lock (((ICollection)logWriters).SyncRoot)
            {
                // Duplicates are not checked, so a writer added twice writes each entry twice.
                logWriters.Add(logWriter);
            }
        }

        public ILogWriter GetLogWriter(LogWriterTypes inLogWriterType)
        {
            ILogWriter outLogWriter = null;

            lock (((ICollection)logWriters).SyncRoot)
            {
                // There is no break, so when several writers share a type the last one wins; with
                // none, the result is null.
                foreach (ILogWriter logWriter in logWriters)
                {
                    if (inLogWriterType == logWriter.LogWriterType)
                    {
                        outLogWriter = logWriter;
                    }
                }
            }

            return outLogWriter;
        }

        public void RemoveLogWriter(ILogWriter logWriter)
        {
            lock (((ICollection) logWriters).SyncRoot)
            {
                logWriters.Remove(logWriter);
            }
        }

        public void RemoveLogWriter(System.Type logWriterType)
        {
            lock (((ICollection)logWriters).SyncRoot)
            {
                // Matches the exact runtime type, so instances of subclasses stay registered.
                logWriters.RemoveAll(w => { return w.GetType() == logWriterType; });
            }
        }
        
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
        public ICollection<IDictionary<string, string>> GetLatestEntries()
        {
            ICollection<IDictionary<string, string>> ret = null;

            lock (((ICollection)logWriters).SyncRoot)
            {
                foreach (ILogWriter lw in logWriters)
                {
                    // An exact type match on the first event writer; with none, the result is null
                    // rather than an empty collection.
                    if (lw.GetType() == typeof(EventLogFileWriter))
                    {
                        ret = ((EventLogFilter)((EventLogFileWriter)lw).Filter).GetLatestEntries();
                        break;
                    }                    
                }
            }

            return ret;
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
        public int SetLogLevel(int logLevel)
        {
            int ret = 0;

            lock (((ICollection)logWriters).SyncRoot)
            {
                foreach (ILogWriter lw in logWriters)
                {
                    if (lw.GetType() == typeof(EngineeringLogFileWriter))
                    {
                        ((EngineeringLogFileWriter)lw).SetLogSeverity(logLevel);
                        // Only the first engineering writer is updated, so this returns 1 or 0.
                        ret++;
                        break;
                    }
                }
            }

            return ret;
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
        public int GetLogSeverity()
        {
            // Debug is reported when no engineering writer is registered.
            int ret = (int)LogManager.Severity.Debug;

            lock (((ICollection)logWriters).SyncRoot)
            {
                foreach (ILogWriter lw in logWriters)
                {
                    if (lw.GetType() == typeof(EngineeringLogFileWriter))
                    {
                        ret = ((EngineeringLogFileWriter)lw).GetLogSeverity();
                        break;
                    }
                }
            }

            return ret;
        }

        public bool DeleteLogs(out string message)
        {
            lock (((ICollection)logWriters).SyncRoot)
            {
                foreach (ILogWriter lw in logWriters)
                {
                    if (lw.GetType() == typeof(EventLogFileWriter))
                    {
                        ((EventLogFilter)((EventLogFileWriter)lw).Filter).ClearLatestEntries();
                        break;
                    }
                }
            }

            message = null;
            const int maxTries = 5;
            // Makes up to five attempts, 200 ms apart. message keeps the text of the last failure,
            // and the result is true only when an attempt succeeds.
            for (int i = 0; i < maxTries; i++)
            {
                // Read again on each attempt, so a base path changed in between is picked up.
                string logFolder = LogFolder.BasePath;

                try
                {
                    this.deleteDirectory(logFolder);
                    message = null;
                }
                catch (System.Exception ex)
                {
                    message = ex.Message;
                    Thread.Sleep(200);
                    continue;
                }

                break;
            }

            return (message == null);
        }

        private void deleteDirectory(string dir)
        {
            // Deletes the files inside every subfolder at any depth, but keeps files placed
            // directly in dir and all the folders themselves. A missing dir throws, which
            // DeleteLogs counts as a failed attempt.
            foreach (string d in Directory.GetDirectories(dir))
            {
                foreach (string f in Directory.GetFiles(d))
                {
                    File.Delete(f);
                }

                deleteDirectory(d);
            }
        }
        
        public static LogManager Instance
        {
            get { return instance; }
        }

        public void Shutdown()
        {
            // Disposes the writers that implement IDisposable and then empties the list; the
            // manager stays usable and new writers can be added afterwards.
            lock (((ICollection)logWriters).SyncRoot)
            {
                foreach (ILogWriter lw in logWriters)
                {
                    var disposeLogWriter = lw as System.IDisposable;

                    if (disposeLogWriter != null)
                        disposeLogWriter.Dispose();
                }

                logWriters.RemoveAll(w => { return true; });
            }
        }
    }
}
