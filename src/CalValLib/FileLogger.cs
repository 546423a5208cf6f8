/*
 * Appends log output to one file. It subscribes to the shared Logger, Status, Progress, Error and
 * Summary events when constructed and unsubscribes in close. Each handler builds a comma-separated
 * line starting with the local date, the time of day and an event tag. It then opens, appends to
 * and closes the file under a per-instance lock, so concurrent events don't interleave writes.
 * Only plain Logger messages are filtered by level.
 */
using System;

namespace CalValLib;

public class FileLogger
{
    // This is being exposed to the GUI, because we need to know the file path chosen.
    private readonly string logPath;
    public string Path { get { return logPath; } }

    // A way to let through only messages of a certain level.
    private LogLevel filter = LogLevel.Info;
    /// <summary>
    /// Taken around the whole open-append-close in every handler, so one write finishes before the
    /// next starts.
    /// </summary>
    private readonly object _fileLock = new object();

    public FileLogger(string path)
    {
        logPath = path;
        // The events are static, so this instance keeps receiving and writing until close is
        // called.
        Logger.WriteMessage += new Action<LogLevel, string, bool>(LogToFile);
        Status.UpdateReceivedForLog += new EventHandler<StatusEventArgs>(LogStatusToFile);
        Progress.UpdateReceivedForLog += new EventHandler<StatusEventArgs>(LogProgressToFile);
        Error.UpdateReceived += new EventHandler<CalValErrorEventArgs>(LogErrorToFile);
        Summary.Received += new EventHandler<StatusEventArgs>(LogSummaryToFile);
    }

    /// <summary>
    /// Makes the same subscriptions as the other constructor, but uses a caller-chosen minimum
    /// level in place of Info.
    /// </summary>
    public FileLogger(string path, LogLevel filter)
    {
        logPath = path;
        this.filter = filter;
        Logger.WriteMessage += new Action<LogLevel, string, bool>(LogToFile);
        Status.UpdateReceivedForLog += new EventHandler<StatusEventArgs>(LogStatusToFile);
        Progress.UpdateReceivedForLog += new EventHandler<StatusEventArgs>(LogProgressToFile);
        Error.UpdateReceived += new EventHandler<CalValErrorEventArgs>(LogErrorToFile);
        Summary.Received += new EventHandler<StatusEventArgs>(LogSummaryToFile);
    }

    public void close()
    {
        // A newly built delegate still removes the earlier subscription, because delegates compare
        // equal by target and method.
        Logger.WriteMessage -= new Action<LogLevel, string, bool>(LogToFile);
        Status.UpdateReceivedForLog -= new EventHandler<StatusEventArgs>(LogStatusToFile);
        Progress.UpdateReceivedForLog -= new EventHandler<StatusEventArgs>(LogProgressToFile);
        Error.UpdateReceived -= new EventHandler<CalValErrorEventArgs>(LogErrorToFile);
        Summary.Received -= new EventHandler<StatusEventArgs>(LogSummaryToFile);
    }

    private void LogSummaryToFile(object? sender, StatusEventArgs e)
    {
        string logDate = DateTime.Now.ToShortDateString();
        string logTime = DateTime.Now.TimeOfDay.ToString();
        string toLog = $"{logDate},{logTime},summaryEvent,{e.Msg}";
        lock (_fileLock)
        {
            using(StreamWriter sw = File.AppendText(logPath))
            {
                sw.WriteLine(toLog);
                sw.Flush();
            }
        }
    }

    private void LogStatusToFile(object? sender, StatusEventArgs e)
    {
        string logDate = DateTime.Now.ToShortDateString();
        string logTime = DateTime.Now.TimeOfDay.ToString();
        string toLog = $"{logDate},{logTime},statusEvent,{e.Msg}";
        lock (_fileLock)
        {
            using (StreamWriter sw = File.AppendText(logPath))
            {
                sw.WriteLine(toLog);
                sw.Flush();
            }
        }
    }

    private void LogProgressToFile(object? sender, StatusEventArgs e)
    {
        string logDate = DateTime.Now.ToShortDateString();
        string logTime = DateTime.Now.TimeOfDay.ToString();
        string toLog = $"{logDate},{logTime},progressEvent,{e.Msg}";
        lock (_fileLock)
        {
            using (StreamWriter sw = File.AppendText(logPath))
            {
                sw.WriteLine(toLog);
                sw.Flush();
            }
        }
    }

    private void LogErrorToFile(object? sender, CalValErrorEventArgs e)
    {
        string logDate = DateTime.Now.ToShortDateString();
        string logTime = DateTime.Now.TimeOfDay.ToString();
        // The attached exception's stack trace is appended after the message text.
        string toLog = $"{logDate},{logTime},errorEvent,{e.Msg},exception:{e.GetException().StackTrace}";
        lock (_fileLock)
        {
            using (StreamWriter sw = File.AppendText(logPath))
            {
                sw.WriteLine(toLog);
                sw.Flush();
            }
        }
    }

    private void LogToFile(LogLevel level, string msg, bool newline)
    {
        // Only messages whose level compares greater than or equal to filter are written; the
        // event handlers above ignore the filter.
        if (level >= filter)
        {
            // File errors here are swallowed, so Logger calls never throw. The event handlers
            // above have no catch, so their file errors reach whoever raised the event.
            try
            {
                lock (_fileLock)
                {
                    using (StreamWriter sw = File.AppendText(logPath))
                    {
                        // With newline false, Logger.Log and LogAppend can build one line over
                        // several calls.
                        if(newline)
                            sw.WriteLine(msg);
                        else
                            sw.Write(msg);
                        sw.Flush();
                    }
                }
            }
            catch { }
        }
    }
}
