using System;
using System.Threading;
using System.Threading.Tasks;
using CalValLib;
using static CalValLib.Constants;

namespace PrireVik
{
	// ===============================
	// Post Processing
	// ===============================
	public static class PostProcess
	{
		public static TaskCompletionSource<string[]>? responseHandler;
        public static async Task<string[]> WaitForTestResponseAsync(CancellationToken ct)
        {
            string[] msg = await responseHandler!.Task;
            responseHandler = null;
            return msg;
        }
        public static void SetResponseHandler(string[] msg)
        {
            responseHandler!.TrySetResult(msg);
        }
    }
}
