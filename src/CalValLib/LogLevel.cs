/*
 * Log severity levels from Trace to Error, used as the first argument to Logger.LogLine.
 */
namespace CalValLib
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error
    }
}
