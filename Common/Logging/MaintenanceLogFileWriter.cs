/*
 * Writes entries typed "Maintenance" into the maintenance folder, starting a new file at 262144
 * bytes and using the strategy's default file count.
 */
namespace Common.Logging
{
    public class MaintenanceLogFileWriter : RollingFileLogWriter
    {
        public const string Tag = "Maintenance";

        private const int MinimumLogFileLength = 1024*256;

        public MaintenanceLogFileWriter() :
            base(
                new MaintenanceLogFilter(),
                new RolloverSizeStrategy(LogFolder.Maintenance, "{0}.log", MinimumLogFileLength))
        {
        }

        public override LogWriterTypes LogWriterType
        {
            get { return LogWriterTypes.MaintenanceLogFileWriter; }
        }
    }
}
