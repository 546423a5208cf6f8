/*
 * Wraps Task.Delay behind IAsyncDelayer so callers can be given a substitute delayer; the token
 * overload cancels the wait.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace CalValLib
{
    public class AsyncDelayer : IAsyncDelayer
    {
        public async Task Delay(TimeSpan timeSpan, CancellationToken ct)
        {
            await Task.Delay(timeSpan, ct);
        }

        public async Task Delay(TimeSpan timeSpan)
        {
            await Task.Delay(timeSpan);
        }
    }
}
