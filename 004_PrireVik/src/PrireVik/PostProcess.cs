using System;
using System.Threading;
using System.Threading.Tasks;

namespace PrireVik
{
    public static class PostProcess
    {

        public static TaskCompletionSource<string[]>? responseHandler;

        public static async Task<string[]> WaitForTestResponseAsync(CancellationToken ct)
        {
            return await responseHandler.Task;
        }

        public static void SetResponseHandler(string[] msg)
        {
            responseHandler.SetResult(msg);
        }
    }
}
