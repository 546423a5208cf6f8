namespace CalValLib;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Communicate progress of the running step back to the higher UI layers.
/// </summary>
public static class Progress
{
    public static event EventHandler<StatusEventArgs>? UpdateReceived;
    public static event EventHandler<StatusEventArgs>? UpdateReceivedForLog;

    public static void Update(object? o, IStatus progress)
    {
        // One event carries the JSON for the UI, the other the plain text line for the log.
        UpdateReceived?.Invoke(o, new StatusEventArgs(progress.ToString()));
        UpdateReceivedForLog?.Invoke(o, new StatusEventArgs(progress.ToLogString()));
    }
}

/// <summary>
/// Where the progress bar will be after the given number of seconds
/// </summary>
public class NextProgress(int percent, int seconds)
{
    [JsonPropertyName("percent")]
    public int Percent { get; set; } = percent;
    [JsonPropertyName("seconds")]
    public int Seconds { get; set; } = seconds;
}

public class ProgressEvent(object sender, string msg) : IStatus
{
    [JsonPropertyName("msg")]
    public string Msg { get; set; } = msg;
    [JsonPropertyName("percent")]
    public int Percent { get; set; }
    [JsonPropertyName("next")]
    public NextProgress? Next { get; set; }

    public void Report(int percent)
    {
        Percent = percent;
        Progress.Update(sender, this);
    }

    /// <summary>
    /// Reports the progress of a step that takes n seconds, once a second
    /// </summary>
    public async Task ReportProgressAsync(int n)
    {
        for (int i = 0; i < n; i++)
        {
            // Percentages use integer division: n = 4 reports 0, 25, 50, 75, each with the next
            // step one second away, then 100. n = 0 reports only 100.
            Next = new NextProgress((i + 1) * 100 / n, 1);
            Report(i * 100 / n);
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
        Report(100);
    }

    public string ToLogString() => $"{Msg} {Percent}%";
    public override string ToString() => JsonSerializer.Serialize<ProgressEvent>(this);
}
