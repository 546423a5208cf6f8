using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalValLib;

public static class Manual
{
    public static event EventHandler<StatusEventArgs>? UpdateReceived;
    /// <summary>
    /// Only one response can be pending. Each WaitForTestResponseAsync call replaces this source.
    /// </summary>
    public static TaskCompletionSource<object>? responseHandler;

    // Prompts the app to display the given message and take any actions requested (continuing
    // if no feedback is needed, otherwise waiting until the app confirms).
    public static void Update(object? o, ManualEvent e)
    {
        UpdateReceived?.Invoke(o, new StatusEventArgs(e.ToString()));
    }

    // Waits for a response that a dialog code in the GUI can use to show this string.
    public static async Task<object?> WaitForTestResponseAsync(CancellationToken ct)
    {
        // A response set before this line completes the previous source and is not seen by this
        // wait.
        responseHandler = new TaskCompletionSource<object>();
        try
        {
            return await responseHandler.Task.WaitAsync(ct);
        }
        catch(Exception ex) when (ex is not OperationCanceledException)
        { 
            // Non-cancellation failures are returned as the result instead of thrown. Callers get
            // the exception object back as the response.
            return ex;
        }
    }

    // Called by the GUI once valid user response is received.
    public static void SetResponseHandler(string msg)
    {
        try
        {
            // SetResult throws if this source already has a result. That is caught and printed, so
            // a second response for the same wait is dropped.
            responseHandler?.SetResult(msg);
        }
        catch(Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
}
