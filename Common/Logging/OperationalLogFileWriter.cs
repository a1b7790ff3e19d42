/*
 * Writes entries typed "Operational" into the operational folder, starting a new file at 262144
 * bytes and using the strategy's default file count.
 */
namespace Common.Logging
{
    public class OperationalLogFileWriter : RollingFileLogWriter
    {
        public const string Tag = "Operational";

        private const int MinimumLogFileLength = 1024 * 256;

        public OperationalLogFileWriter() :
            base(
            new OperationalLogFilter(),
            new RolloverSizeStrategy(LogFolder.Operational, "{0}.log", MinimumLogFileLength))
        {
        }

        public override LogWriterTypes LogWriterType
        {
            get { return LogWriterTypes.OperationalLogFileWriter; }
        }
    }
}
