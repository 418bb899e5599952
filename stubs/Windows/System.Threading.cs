// Stand-in for the Windows Runtime Windows.System.Threading timers (real timers on pool threads) and
// Windows.System.Display (the screen-on request, which has nothing to hold here).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Windows.System.Threading
{
    public delegate void TimerElapsedHandler(ThreadPoolTimer timer);

    public sealed class ThreadPoolTimer
    {
        // Keeps running timers alive when the caller drops them, as the Windows Runtime does.
        private static readonly HashSet<ThreadPoolTimer> Running = new HashSet<ThreadPoolTimer>();
        private readonly Timer timer;
        private volatile bool cancelled;

        private ThreadPoolTimer(TimerElapsedHandler handler, TimeSpan delay, TimeSpan period)
        {
            lock (Running) Running.Add(this);
            timer = new Timer(_ =>
            {
                if (cancelled) return;
                if (period == Timeout.InfiniteTimeSpan) Cancel();
                handler(this);
            }, null, delay, period);
        }

        public static ThreadPoolTimer CreatePeriodicTimer(TimerElapsedHandler handler, TimeSpan period) =>
            new ThreadPoolTimer(handler, period, period);

        public static ThreadPoolTimer CreateTimer(TimerElapsedHandler handler, TimeSpan delay) =>
            new ThreadPoolTimer(handler, delay, Timeout.InfiniteTimeSpan);

        /// <summary>No tick starts after this returns.</summary>
        public void Cancel()
        {
            cancelled = true;
            lock (Running) Running.Remove(this);
            timer?.Dispose();
        }
    }
}

namespace Windows.System.Display
{
    public sealed class DisplayRequest
    {
        public void RequestActive() { }
        public void RequestRelease() { }
    }
}
