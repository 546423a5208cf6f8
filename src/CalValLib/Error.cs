/*
 * Static hub for errors: Report raises UpdateReceived with a null sender, and does nothing when
 * there are no subscribers.
 */
using System;

namespace CalValLib
{
    public static class Error {
        public static event EventHandler<CalValErrorEventArgs> UpdateReceived;

        public static void Report(CalValErrorEventArgs e)
        {
            UpdateReceived?.Invoke(null, e);
        }
    }
}
