// Stand-in for Xamarin.Forms, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// UiThread is the phone's one UI thread (stand-in only; Xamarin.Forms has no such class). A dedicated thread runs a
// queue of work with a SynchronizationContext installed, so Device.BeginInvokeOnMainThread posts to it and the
// `await` continuations of UI code come back to it. Hosts and tests touch the elements only through it:
//   UiThread.Run(action) / UiThread.Invoke(func)  do it now on the UI thread and wait (inline when already on it);
//   UiThread.RunAsync(action)                      do it on the UI thread, a Task tells when it is done;
//   UiThread.Post(action)                          queue it and return;
//   UiThread.WaitIdle(timeout)                     wait until the queue is empty and nothing runs;
//   UiThread.Operations                            async void methods begun on the UI thread that have not ended.
// An exception thrown by queued work (e.g. from an async void handler) goes to UnhandledException, or to stderr.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class UiThread
    {
        static readonly object Gate = new object();
        static readonly Queue<Action> Work = new Queue<Action>();
        static readonly UiContext Ctx = new UiContext();
        static readonly Thread Ui;
        static bool _busy;
        static int _operations;

        static UiThread()
        {
            Ui = new Thread(Loop) { IsBackground = true, Name = "UI" };
            Ui.Start();
        }

        public static event Action<Exception> UnhandledException;

        public static bool IsCurrent => Thread.CurrentThread == Ui;

        public static int Operations => Volatile.Read(ref _operations);

        public static void Post(Action action)
        {
            lock (Gate)
            {
                Work.Enqueue(action);
                Monitor.PulseAll(Gate);
            }
        }

        public static void Run(Action action)
        {
            Invoke<object>(() =>
            {
                action();
                return null;
            });
        }

        public static T Invoke<T>(Func<T> func)
        {
            if (IsCurrent)
            {
                return func();
            }
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        result = func();
                    }
                    catch (Exception e)
                    {
                        error = e;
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
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        public static Task RunAsync(Action action)
        {
            if (IsCurrent)
            {
                try
                {
                    action();
                    return Task.CompletedTask;
                }
                catch (Exception e)
                {
                    return Task.FromException(e);
                }
            }
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    action();
                    tcs.SetResult();
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }

        public static bool WaitIdle(TimeSpan timeout)
        {
            if (IsCurrent)
            {
                throw new InvalidOperationException("WaitIdle called on the UI thread would never return.");
            }
            DateTime end = DateTime.UtcNow + timeout;
            lock (Gate)
            {
                while (Work.Count > 0 || _busy)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(Gate, left);
                }
            }
            return true;
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(Ctx);
            while (true)
            {
                Action next;
                lock (Gate)
                {
                    _busy = false;
                    Monitor.PulseAll(Gate);
                    while (Work.Count == 0)
                    {
                        Monitor.Wait(Gate);
                    }
                    next = Work.Dequeue();
                    _busy = true;
                }
                try
                {
                    next();
                }
                catch (Exception e)
                {
                    Action<Exception> handler = UnhandledException;
                    if (handler != null)
                    {
                        handler(e);
                    }
                    else
                    {
                        Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                    }
                }
            }
        }

        sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => UiThread.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));

            public override SynchronizationContext CreateCopy() => this;

            public override void OperationStarted() => Interlocked.Increment(ref _operations);

            public override void OperationCompleted() => Interlocked.Decrement(ref _operations);
        }
    }
}
