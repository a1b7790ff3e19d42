namespace Common.Logging
{
    using System.Collections.Generic;

    /// <summary>
    /// Implements a rolling date file logger, based on log Filter.
    /// </summary>
    public class RollingFileLogWriter : FileLogWriter
    {
        /// <summary>
        /// RolloverStrategy represents the FileName that was given in this configuration.
        /// </summary>
        private readonly RolloverStrategy RollOverStrategy;

        /// <summary>
        /// Calls the rollover strategy to find the file name.
        /// </summary>
        /// <param name="logEntry">Log entry object.</param>
        /// <returns>The filename for the log type.</returns>
        public override string GetFileName(IDictionary<string, string> logEntry)
        {
            // The file name is chosen per entry, so entries can roll over to a new file.
            return this.RollOverStrategy.GetFileName(logEntry);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RollingFileLogWriter"/> class.
        /// </summary>
        /// <param name="rolloverStrategy">The rollover strategy to use when creating a file name.</param>
        public RollingFileLogWriter(RolloverStrategy rolloverStrategy)
            : this(new PassAllLogFilter(), rolloverStrategy)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RollingFileLogWriter"/> class.
        /// </summary>
        /// <param name="filter">Filter to use.</param>
        /// <param name="rolloverStrategy">The rollover strategy to use when creating a file name.</param>
        public RollingFileLogWriter(ILogFilter filter, RolloverStrategy rolloverStrategy)
            : base(filter)
        {
            // Set after the base constructor has already started the worker.
            this.RollOverStrategy = rolloverStrategy;
        }
    }
}
