/*
 * Writes entries typed "Security" into the security folder, starting a new file at 262144 bytes
 * and using the strategy's default file count.
 */
namespace Common.Logging
{
    public class SecurityLogFileWriter : RollingFileLogWriter
    {
        public const string Tag = "Security";

        private const int MinimumLogFileLength = 1024 * 256;

        public SecurityLogFileWriter() :
            base(
                new SecurityLogFilter(),
                new RolloverSizeStrategy(LogFolder.Security, "{0}.log", MinimumLogFileLength))
        {
        }

        public override LogWriterTypes LogWriterType
        {
            get { return LogWriterTypes.SecurityLogFileWriter; }
        }
    }
}
