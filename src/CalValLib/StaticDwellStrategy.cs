/*
 * Waits out a fixed temperature dwell in one-minute steps through an injectable delayer. Before
 * each step it sets the next expected progress percent and the step length in seconds, and after
 * each step it reports the percent done. The parameterless constructor uses a real AsyncDelayer,
 * and the other takes a substitute such as a test double. Cancellation ends the dwell with an
 * OperationCanceledException, while any other delay failure is logged and the loop tries again.
 */
namespace CalValLib;

internal class StaticDwellStrategy : IDwellStrategy
{
    IAsyncDelayer delayer;

    public StaticDwellStrategy()
    {
        delayer = new AsyncDelayer();
    }

    public StaticDwellStrategy(IAsyncDelayer mockWait)
    {
        delayer = mockWait;
    }

    public async Task DwellAsync(int dwellMinutes,
                                 ProgressEvent progress,
                                 IOven oven,
                                 CancellationToken ct)
    {
        int numMinutes = 1;
        int remaining = dwellMinutes;
        // dwellMinutes must be positive, because zero makes this integer division throw
        // DivideByZeroException.
        progress.Next = new NextProgress((numMinutes * 100) / dwellMinutes, numMinutes * 60);
        progress.Report(0);
        while (remaining > 0)
        {
            if (ct.IsCancellationRequested)
            {
                ct.ThrowIfCancellationRequested();
            }
            try
            {
                if (remaining >= numMinutes)
                {
                    await delayer.Delay(TimeSpan.FromMinutes(numMinutes), ct);
                    remaining -= numMinutes;
                    // Next is the percent expected after the following minute; e.g. dwellMinutes 4
                    // with remaining 3 gives Next (4-(3-1))*100/4 = 50, while the report just
                    // below sends 25.
                    progress.Next = new NextProgress(
                        ((dwellMinutes - (remaining - numMinutes)) * 100) / dwellMinutes,
                        numMinutes * 60);
                    progress.Report(((dwellMinutes - remaining) * 100) / dwellMinutes);
                }
                else
                {
                    await delayer.Delay(TimeSpan.FromMinutes(remaining), ct);
                    progress.Report(100);
                    break;
                }
            }                                    
            catch (Exception ex)
            {
                // remaining is only reduced after a delay completes, so a minute whose delay
                // failed without cancellation is waited again.
                Logger.LogLine(LogLevel.Info, "Oven", ex.Message);
                // If operation was cancelled, ThrowIfCancellationRequested will throw an
                // OperationCanceledException rather than continuing the loop.
                ct.ThrowIfCancellationRequested();
            }
        }
        Logger.LogLine(LogLevel.Info, "Oven", $"{dwellMinutes} minute temperature dwell finished!");
    }
}
