namespace Common.Logging
{
    /// <summary>
    /// Class for managing the event log file.
    /// </summary>
    public class EventLogFileWriter : RollingFileLogWriter
    {
        /// <summary>
        /// The constant to compare EventLog messages to.
        /// </summary>
        public const string Tag = "Event";
        
        /// <summary>
        /// Minimum Event log file size.
        /// </summary>
        private const int MinimumLogFileLength = 262144;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogFileWriter"/> class.
        /// </summary>
        public EventLogFileWriter()
            : base(new EventLogFilter(), new RolloverSizeStrategy(LogFolder.Event, "{0}.log", EventLogFileWriter.MinimumLogFileLength))
        {
        }

        /// <summary>
        /// Gets the LogWriter type.
        /// </summary>
        public override LogWriterTypes LogWriterType
        {
            get { return LogWriterTypes.EventLogFileWriter; }
        }
    }
}
