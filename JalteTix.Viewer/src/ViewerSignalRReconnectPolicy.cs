using System;
using Microsoft.AspNetCore.SignalR.Client;

namespace JalteTix.Viewer
{
    /// <summary>
    /// Yumuşak yeniden dene: kısa bekleme ilk saniyelerde onlinde hızlı toparlanma,
    /// sonra daha düşük sıklık (25 sn). <c>withAutomaticReconnect()</c> varsayılan: 0;2;10;30 sn (ikincisi ve üzeri ~10/30).
    /// </summary>
    internal sealed class ViewerSignalRReconnectPolicy : IRetryPolicy
    {
        private static readonly TimeSpan[] WarmupDelays =
        {
            TimeSpan.Zero,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20),
        };

        public ViewerSignalRReconnectPolicy(TimeSpan? steadyDelay = null)
        {
            // The steady interval defaults to 25 seconds.
            _steadyDelay = steadyDelay ?? TimeSpan.FromSeconds(25);
        }

        private readonly TimeSpan _steadyDelay;

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // Retry counts 0–5 wait 0, 1, 2, 5, 10 and 20 s. From the seventh attempt on, the
            // steady delay applies. The delay is never null, so reconnecting never stops by
            // itself.
            var n = retryContext.PreviousRetryCount;
            if (n < WarmupDelays.Length)
            {
                return WarmupDelays[n];
            }

            return _steadyDelay;
        }
    }
}
