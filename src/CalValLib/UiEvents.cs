namespace CalValLib;
using ElectronCgi.DotNet;

/// <summary>
/// The UiEvents class facilitates conversion of an event
/// </summary>
public class UiEvents
{
    private Connection _connection;

    /// <summary>
    /// Constructor for the UIEvents class
    /// </summary>
    /// <param name="connection"> Allows sending of messages from .NET to electron</param>
    public UiEvents(Connection connection)
    {
        // These handlers subscribe to static events and are never detached. Each new instance
        // stays reachable through them and sends every event again.
        _connection = connection;
        //Attach this events to the EventProxies for those Events
        Status.UpdateReceived += PushStatus;
        Progress.UpdateReceived += PushProgress;
        Error.UpdateReceived += PushError;
        Summary.Received += PushSummary;
        Manual.UpdateReceived += PushManual;
    }

    /// <summary>
    /// The method that is called when a summary event is detected. Sends to the connection
    /// </summary>
    /// <param name="sender"> The object that called the event</param>
    /// <param name="e"> The contents of the StatusEventArgs</param>
    private void PushSummary(object? sender, StatusEventArgs e)
    {
        // A null message is sent as an empty string. The channel names must match those the
        // Electron side listens for.
        _connection.Send("summaryEvent", e.Msg ?? "");
    }

    /// <summary>
    /// The method that is called when an error event is detected. Sends to the connection
    /// </summary>
    /// <param name="sender"> The object that called the event</param>
    /// <param name="e"> The contents of the CalValErrorEventArgs</param>
    private void PushError(object? sender, CalValErrorEventArgs e)
    {
        _connection.Send("errorEvent", e.Msg ?? "");
    }

    /// <summary>
    /// The method that is called when a progress event is detected. Sends to the connection
    /// </summary>
    /// <param name="sender"> The object that called the event</param>
    /// <param name="e"> The contents of the StatusEventArgs</param>
    private void PushProgress(object? sender, StatusEventArgs e)
    {
        _connection.Send("progressEvent", e.Msg ?? "");
    }

    /// <summary>
    /// The method that is called when a status event is detected. Sends to the connection
    /// </summary>
    /// <param name="sender"> The object that called the event</param>
    /// <param name="e"> The contents of the StatusEventArgs</param>
    private void PushStatus(object? sender, StatusEventArgs e)
    {
        _connection.Send("statusEvent", e.Msg ?? "");
    }
    //The user can change the text-entry on the UI. These events pool the freq and range modified by the user
    // (what's happening at the Oven and CI respectively.). 
    private void PushManual(object? sender, StatusEventArgs e)
    {
        _connection.Send("manualEvent", e.Msg ?? "");
    }
}
