namespace Common.Logging
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// Log writer for writing to files.
    /// </summary>
    public abstract class FileLogWriter : ILogWriter, IDisposable
    {
        /// <summary>
        /// Log entry tag.
        /// </summary>
        public const string LogEntryTag = "log";
        
        /// <summary>
        /// Filename and path for the log.xml file.
        /// </summary>
        private string m_FileNamePath;

        /// <summary>
        /// The queue of incoming log entries.
        /// </summary>
        private Queue<IDictionary<string, string>> incomingQueue;

        /// <summary>
        /// The thread instance.
        /// </summary>
        private Thread worker;

        /// <summary>
        /// Signals the worker thread that entries are waiting in the queue.
        /// </summary>
        private EventWaitHandle waitHandle = new AutoResetEvent(false);

        /// <summary>
        /// Initializes a new instance of the <see cref="FileLogWriter"/> class.
        /// </summary>
        protected FileLogWriter()
            : this(new PassAllLogFilter())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileLogWriter"/> class.
        /// </summary>
        /// <param name="path">Path of the log file.</param>
        /// <param name="filter">Log filter to use.</param>
        protected FileLogWriter(string path, ILogFilter filter)
            : this(filter)
        {
            m_FileNamePath = path;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileLogWriter"/> class.
        /// </summary>
        /// <param name="filter">Log filter to use.</param>
        protected FileLogWriter(ILogFilter filter)
        {
            m_FileNamePath = string.Empty;
            // The queue must exist before the worker starts, because the worker reads it straight
            // away.
            this.incomingQueue = new Queue<IDictionary<string, string>>();
            this.Filter = filter;

            // The worker starts in the constructor, so GetType() returns the derived class name.
            this.worker = BrimstoneThread.CreateThread(GetType().Name, WorkerMethod);
            this.worker.Start();
        }

        /// <summary>
        /// Gets the filter.
        /// </summary>
        public ILogFilter Filter { get; protected set; }

        /// <summary>
        /// Gets the Log writer type.
        /// </summary>
        public virtual LogWriterTypes LogWriterType
        {
            get { return LogWriterTypes.BaseILogWriter; }
        }

        /// <summary>
        /// Write the log message to the file.
        /// </summary>
        /// <param name="logEntries">Log entry objects.</param>
        public void Write(IDictionary<string, string> logEntries)
        {
            if (this.Filter.Allows(logEntries))
            {
                ICollection syncRootCollection = this.incomingQueue;
                // Locked because Write runs on callers' threads while the worker dequeues.
                lock (syncRootCollection.SyncRoot)
                {
                    incomingQueue.Enqueue(logEntries);
                }

                // The AutoResetEvent wakes one waiting worker; sets made while it is busy are
                // merged into one.
                waitHandle.Set();
            }
        }

        /// <summary>
        /// Write out to the log in the background.
        /// </summary>
        /// <param name="logEntry">Log entry object.</param>
        protected virtual void BackgroundWrite(IDictionary<string, string> logEntry)
        {
            // If invalid log entry, stop processing it.
            if (logEntry != null)
            {
                XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true, CloseOutput = true, CheckCharacters = false };

                // Usually just "\n", we want to give the encoder a hand with that.
                settings.NewLineChars = "&#10;";
                settings.NewLineHandling = NewLineHandling.Replace;

                // An empty path, the default, makes FileStream throw ArgumentException, which the
                // IOException handler does not catch.
                string fileName = this.GetFileName(logEntry);

                try
                {
                    // Append the file stream to the current file.
                    var fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read);

                    using (XmlWriter writer = XmlWriter.Create(fileStream, settings))
                    {
                        writer.WriteStartElement(FileLogWriter.LogEntryTag);

                        // Different logs require different formats for logging time.  For the sake of
                        // sorting they all have time for their first log entry.
                        this.WriteOutElementIfExists("time", logEntry, writer);

                        foreach (var keyValue in logEntry)
                        {
                            if (ShouldWriteOutElement(keyValue.Key))
                            {
                                this.WriteOutElement(writer, keyValue.Key, keyValue.Value);
                            }
                        }

                        writer.WriteEndElement();

                        // Flush before end of file.
                        writer.Flush();

                        // Write a newline after the field.
                        byte[] newline = settings.Encoding.GetBytes(Environment.NewLine);
                        fileStream.Write(newline, 0, newline.Length);
                        
                        writer.Close();
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Write out the element to the file, if and only if it exists.
        /// </summary>
        /// <param name="key">Key value for the XML element.</param>
        /// <param name="logEntry">
        /// A dictionary of all the log entries uses to find out the value of a specific key.
        /// </param>
        /// <param name="writer">The XML Writer.</param>
        private void WriteOutElementIfExists(string key, IDictionary<string, string> logEntry, XmlWriter writer)
        {
            string value;
            if (logEntry.TryGetValue(key, out value))
            {
                this.WriteOutElement(writer, key, value);
            }
        }

        /// <summary>
        /// Write out an element with a value tag around the data.
        /// </summary>
        /// <param name="writer">The XML Writer.</param>
        /// <param name="key">Key to write out.</param>
        /// <param name="value">Value to write out.</param>
        private void WriteOutElement(XmlWriter writer, string key, string value)
        {
            writer.WriteStartElement(key);

            if (value != null)
            {
                writer.WriteValue(value);
            }

            writer.WriteEndElement();
        }

      /// <summary>
      /// Determines if the element should be written out based on type and key.
      /// </summary>
      /// <param name="key">The key to create output for.</param>
      /// <returns>True if the element should be written out.</returns>
        private static bool ShouldWriteOutElement(string key)
        {
            // Logtype is filter criteria for these logs.  It should not be in the log itself.
            return ("logtype" != key) && ("time" != key);
        }

        /// <summary>
        /// Thread worker method.
        /// </summary>
        private void WorkerMethod()
        {
            while (true)
            {
                // Return a value from the queue if available, otherwise null.
                IDictionary<string, string> myMessage = Read();

                // A null result means the queue is empty, so the worker waits for a signal.
                if (myMessage != null)
                {
                    // An empty message asks the worker to stop.
                    if (myMessage.Count == 0)
                    {
                        return;
                    }

                    // Each entry is written outside the lock, so callers are not held up by file
                    // I/O.
                    this.BackgroundWrite(myMessage);
                }
                else
                {
                    // This function will sleep until WaitHandle is triggered.
                    this.waitHandle.WaitOne();
                }
            }
        }

        /// <summary>
        /// Read the incoming log queue.
        /// </summary>
        /// <returns>Returns the incoming log.</returns>
        protected IDictionary<string, string> Read()
        {
            ICollection syncRootCollection = this.incomingQueue;
            lock (syncRootCollection.SyncRoot)
            {
                if (this.incomingQueue.Count > 0)
                {
                    return this.incomingQueue.Dequeue();
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the filename and path to output the log to.
        /// </summary>
        /// <param name="logEntry">Log entry object.</param>
        /// <returns>String representing the file to log the message to.</returns>
        public virtual string GetFileName(IDictionary<string, string> logEntry)
        {
            return m_FileNamePath;
        }

        /// <summary>
        /// Dispose of the Log writer.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of the Log writer.
        /// </summary>
        /// <param name="disposing">Disposing flag.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Ask worker thread to shutdown.
                this.ShutdownWorker();

                // Wait for worker thread to approve shutdown.
                this.worker.Join();

                // Close the resources.
                this.waitHandle.Close();
            }
        }

        /// <summary>
        /// Ask worker thread to shutdown.
        /// </summary>
        private void ShutdownWorker()
        {
            // Pass back an empty dictionary.
            // The background thread checks for Count == 0 and then terminates.
            ICollection syncRootCollection = this.incomingQueue;
            lock (syncRootCollection.SyncRoot)
            {
                // Queued behind any pending entries, so they are written before the worker stops.
                this.incomingQueue.Enqueue(new Dictionary<string, string>());
            }

            waitHandle.Set();
        }
    }
}
