using System;
using System.Linq;

namespace CalValLib;

/// <summary>
/// Messages reach only WriteMessage subscribers. With none attached, every call returns without
/// formatting anything.
/// </summary>
public static class Logger
{
    // This basically just logs a message and its serverity level, and is available to
    // the GUI or just as a record of what happened.

    // Gui can hook on to this Action and do its own thing with it.
    public static Action<LogLevel, string, bool>? WriteMessage;

    // Quick translation from LogLevel to a human readable "Severity" string.
    private static string ToString(LogLevel severity)
    {
        switch(severity)
        {
            case LogLevel.Error: return "ERROR";
            case LogLevel.Warning: return "WARNING";
            case LogLevel.Debug: return "DEBUG";
            // Info, and any level not listed above, prints as INFO.
            default: return "INFO";
        }
    }

    // If you want to JiT time a string (basically the prefix is auto generated instead of explicitly entered)
    public static void LogLine(LogLevel severity, string component, string message)
    {
        if (WriteMessage != null)
        {
            string logDate = DateTime.Now.ToShortDateString();
            string logTime = DateTime.Now.TimeOfDay.ToString();
            // This produces a line like "<date>,14:03:07.1234567,ScannerFactory,INFO:Created ...".
            WriteMessage(severity, String.Format("{0},{1},{2},{3}:{4}", logDate, logTime, component, ToString(severity), message), true);
        }
    }

    // Similar to above, but without a trailing newline.
    public static void Log(LogLevel severity, string component, string message)
    {
        if (WriteMessage != null)
        {
            string logDate = DateTime.Now.ToShortDateString();
            string logTime = DateTime.Now.TimeOfDay.ToString();
            WriteMessage(severity, String.Format("{0},{1},{2},{3}:{4}", logDate, logTime, component, ToString(severity), message), false);
        }
    }

    // No JiT formatting at all, and no trailing newline.
    public static void LogAppend(LogLevel severity, string message)
    {
        if (WriteMessage != null)
        {
            // The message is passed through unchanged, which lets it continue a line started by
            // Log.
            WriteMessage(severity, message, false);
        }
    }
}
