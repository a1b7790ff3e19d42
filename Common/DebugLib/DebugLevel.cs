namespace Common.DebugLib
{
    /// <summary>
    /// Verbosity levels of StdDebug, least verbose first.
    /// </summary>
    public enum DebugLevel
    {
        None,
        Exception,
        Assert,
        Error,
        Warning,
        Info
    }
}
