// Part of the Android stand-in: the phone's main thread. It runs every lifecycle call, click and
// posted action in order; the device waits on it (and on the thread pool) to go idle.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace StandIn
{
    internal sealed class MainThread
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        private readonly Action<Exception> crash;
        private volatile bool running;
        private long lastWork = Environment.TickCount64;

        public MainThread(Action<Exception> crash)
        {
            this.crash = crash;
            this.thread = new Thread(this.Loop) { IsBackground = true, Name = "main" };
            this.thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == this.thread;

        public void Post(Action action)
        {
            this.queue.Add(action);
        }

        /// <summary>Runs the action on the main thread and waits for it; its exception is rethrown.</summary>
        public void Invoke(Action action)
        {
            if (this.IsCurrent)
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                this.queue.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (DeviceException exception)
                    {
                        error = exception;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }

            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Waits until nothing is queued or running on the main thread and no more thread-pool
        /// workers are busy than before the command (busyBefore), for a short quiet spell.
        /// </summary>
        public void WaitIdle(int busyBefore, int timeoutSeconds = 30)
        {
            long deadline = Environment.TickCount64 + timeoutSeconds * 1000L;
            while (Environment.TickCount64 < deadline)
            {
                if (this.queue.Count == 0 && !this.running && BusyWorkers() <= busyBefore &&
                    Environment.TickCount64 - Interlocked.Read(ref this.lastWork) > 150)
                {
                    Thread.Sleep(50);
                    if (this.queue.Count == 0 && !this.running && BusyWorkers() <= busyBefore)
                    {
                        return;
                    }
                }

                Thread.Sleep(20);
            }
        }

        /// <summary>Thread-pool workers running something, not counting the calling thread.</summary>
        public static int BusyWorkers()
        {
            ThreadPool.GetMaxThreads(out int max, out _);
            ThreadPool.GetAvailableThreads(out int available, out _);
            return max - available - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0);
        }

        private void Loop()
        {
            foreach (Action action in this.queue.GetConsumingEnumerable())
            {
                this.running = true;
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    this.crash(exception);
                }
                finally
                {
                    this.running = false;
                    Interlocked.Exchange(ref this.lastWork, Environment.TickCount64);
                }
            }
        }
    }

    /// <summary>A command the device can't carry out, such as a tap on a view that isn't shown.</summary>
    public sealed class DeviceException : Exception
    {
        public DeviceException(string message) : base(message)
        {
        }
    }
}
