namespace Common.Logging
{
    /// <summary>
    /// The kinds of writer that LogManager.GetLogWriter looks for.
    /// </summary>
    public enum LogWriterTypes
    {
        BaseILogWriter,
        ConsoleLogWriter,
        EngineeringLogFileWriter,
        EventLogFileWriter,
        MaintenanceLogFileWriter,
        OperationalLogFileWriter,
        RemoteLogHandler,
        SecurityLogFileWriter
    }
}
