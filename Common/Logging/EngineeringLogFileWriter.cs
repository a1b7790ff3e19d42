/*
 * Writes engineering entries to size-rolled files in the engineering log folder, and lets callers
 * read and change the severity threshold kept in its filter while it runs.
 */
namespace Common.Logging
{
    public class EngineeringLogFileWriter : RollingFileLogWriter
    {
        private const int MinimumLogFileLength = 1024 * 256;

        /// <summary>
        /// Keeps up to ten files and starts a new one at 262144 bytes (1024 × 256); the
        /// parameterless form uses the strategy's default count and the filter's default threshold.
        /// </summary>
        public EngineeringLogFileWriter(int logLevel) :
            base(new EngineeringLogFilter(logLevel)
                ,new RolloverSizeStrategy(LogFolder.Engineering, "{0}.log", MinimumLogFileLength, 10))
        {            
        }

        public EngineeringLogFileWriter() :
            base(new EngineeringLogFilter(),
                 new RolloverSizeStrategy(LogFolder.Engineering, "{0}.log", MinimumLogFileLength))
        {
        }

        public override LogWriterTypes LogWriterType
        {
            get { return LogWriterTypes.EngineeringLogFileWriter; }
        }

        public void SetLogSeverity(int level)
        {
            ((EngineeringLogFilter) Filter).SetLogSeverity(level);
        }

        public int GetLogSeverity()
        {
            return ((EngineeringLogFilter) Filter).GetLogSeverity();
        }

    }
}
