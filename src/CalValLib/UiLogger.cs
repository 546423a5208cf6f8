/*
 * Forwards log output and UI events to the Electron connection, all as "logMessage" messages.
 * Logger messages pass only when their level is at or above the filter, which defaults to Info.
 * Status and progress updates bypass the filter and are stamped with the local date and time. The
 * constructors subscribe to the static events, so each instance starts forwarding as soon as it is
 * built.
 */
namespace CalValLib;

using ElectronCgi.DotNet;

//Attach calls to what the logger is listening to. Call respective methods when Log is called
public class UiLogger
{
    private Connection _connection;
    private LogLevel filter = LogLevel.Info;
    public UiLogger(Connection connection)
    {
        _connection = connection;
        Logger.WriteMessage += LogToConnection;
        Status.UpdateReceived += LogStatusToConnection;
        Progress.UpdateReceived += LogProgressToConnection;
    }

    public UiLogger(Connection connection, LogLevel filter)
    {
        _connection = connection;
        this.filter = filter;
        Logger.WriteMessage += LogToConnection;
        Status.UpdateReceived += LogStatusToConnection;
        Progress.UpdateReceived += LogProgressToConnection;
    }

    private void LogProgressToConnection(object? sender, StatusEventArgs e)
    {
        string date = DateTime.Now.ToShortDateString();
        string time = DateTime.Now.TimeOfDay.ToString();
        // Gives "date,time,progressEvent:" followed by the event message, and a newline is
        // appended on send.
        string msg = $"{date},{time},progressEvent:{e.Msg}";
        _connection.Send("logMessage", msg + "\n");
    }

    private void LogStatusToConnection(object? sender, StatusEventArgs e)
    {
        string date = DateTime.Now.ToShortDateString();
        string time = DateTime.Now.TimeOfDay.ToString();
        // Status messages here are the JSON form raised by Status.Update's UpdateReceived.
        string msg = $"{date},{time},statusEvent:{e.Msg}";
        _connection.Send("logMessage", msg + "\n");

    }

    private void LogToConnection(LogLevel level, string msg, bool newline)
    {
        // Compares enum values, so the cutoff follows LogLevel's numeric order.
        if(level >= filter)
        {
            // Only logger messages can omit the trailing newline; status and progress lines always
            // end with one.
            if (newline)
            {
                _connection.Send("logMessage", msg + "\n");
            }
            else
            {
                _connection.Send("logMessage", msg);
            }
        }
    }
}
