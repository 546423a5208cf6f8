/*
 * Hands the UI's list of devices to restore to a waiting start run. Each wait installs a fresh
 * completion source, a restoreFiles message completes it, and cancellation yields an empty array.
 */
namespace PrireVik;

public static class PostProcess
{
    public static TaskCompletionSource<string[]> responseHandler;

    public static async Task<string[]> WaitForTestResponseAsync(CancellationToken ct)
    {
        responseHandler = new TaskCompletionSource<string[]>();

        try
        {
            return await responseHandler.Task.WaitAsync(ct);
        }
        catch
        {
            return new string[0];
        }
    }

    public static void SetResponseHandler(string[] msg)
    {
        try
        {
            responseHandler?.SetResult(msg);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }
}
