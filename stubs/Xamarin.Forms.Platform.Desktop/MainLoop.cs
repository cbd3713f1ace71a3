// Stand-in for the Android main thread's Looper: the host's main thread runs this queue of
// main-thread calls, timer ticks and awaited continuations.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Xamarin.Forms.Platform.Desktop
{
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly HashSet<Timer> timers = new HashSet<Timer>();

        readonly Thread thread = Thread.CurrentThread;

        public bool IsMainThread => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(() => d(state));
        }

        public void BeginInvoke(Action action)
        {
            queue.Add(action);
        }

        // Device.StartTimer as on Android: the callback runs on the main thread after each interval while it returns true.
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvoke(() =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    lock (timers) timers.Remove(timer);
                    timer.Dispose();
                }
            }));
            lock (timers) timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        // Runs queued calls on this thread until done() holds.
        public void Run(Func<bool> done)
        {
            Run(done, DateTime.MaxValue);
        }

        // Runs queued calls on this thread until done() holds; false if the timeout passes first.
        public bool Run(Func<bool> done, TimeSpan timeout)
        {
            return Run(done, DateTime.UtcNow + timeout);
        }

        bool Run(Func<bool> done, DateTime end)
        {
            SetSynchronizationContext(this);
            while (!done())
            {
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    return false;
                }
                if (queue.TryTake(out var action, left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50)))
                {
                    action();
                }
            }
            return true;
        }
    }
}
