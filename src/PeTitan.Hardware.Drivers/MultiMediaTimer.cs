/*
 * Raises Tick from a background thread at target times Period, 2×Period and so on after Start,
 * measured by a Stopwatch, so a late tick delays no later one and a stalled loop fires back to
 * back to catch up. Start creates the thread once under the lock. Stop clears the shared field,
 * which ends the loop, then joins.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace PeTitan.Hardware.Drivers
{
    /// <summary>Raises Tick every Period ms, on its own thread, between Start() and Stop().</summary>
    public class MultiMediaTimer
    {
        readonly object sync = new object();
        volatile Thread thread;

        public int Period { get; set; } = 10;

        public event EventHandler Tick;

        public void Start()
        {
            lock (sync)
            {
                if (thread != null)
                    return;
                thread = new Thread(Run) { IsBackground = true, Name = "MultiMediaTimer" };
                thread.Start();
            }
        }

        public void Stop()
        {
            Thread t;
            lock (sync)
            {
                t = thread;
                thread = null;
            }
            // Joining from a Tick handler on the timer thread would wait on itself forever, so
            // that thread simply leaves its loop instead.
            if (t != null && t != Thread.CurrentThread)
                t.Join();
        }

        void Run()
        {
            Stopwatch watch = Stopwatch.StartNew();
            long next = Period;
            while (thread == Thread.CurrentThread)
            {
                long wait = next - watch.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep(wait > 1 ? (int)wait - 1 : 0);
                else
                {
                    Tick?.Invoke(this, EventArgs.Empty);
                    next += Period;
                }
            }
        }
    }
}
