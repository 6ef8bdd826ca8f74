// Stand-in for Silverlight's System.Windows.Threading: one UI thread that runs what is queued to it,
// in order, and timers that tick through it. The start program (stubs/PhoneHost) owns the thread:
// it runs its commands there and waits until the dispatcher has gone idle.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int pending;
        internal int RunningTimers;

        internal Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        // What the host does with an exception that an action left unhandled.
        internal Action<Exception> UnhandledException = e => Console.Error.WriteLine("unhandled: " + e);

        // Nothing queued or running, and no timer started and not stopped.
        internal bool IsIdle
        {
            get { return Volatile.Read(ref pending) == 0 && Volatile.Read(ref RunningTimers) == 0; }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        /// <summary>
        /// Returns nothing here; Silverlight's BeginInvoke returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            Interlocked.Increment(ref pending);
            queue.Add(a);
        }

        // For the host: runs the action on the UI thread and waits for it.
        internal void Invoke(Action a)
        {
            if (CheckAccess())
            {
                a();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                BeginInvoke(() =>
                {
                    try
                    {
                        a();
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
        }

        void Run()
        {
            foreach (var a in queue.GetConsumingEnumerable())
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    UnhandledException(e);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }
        }
    }

    public class DispatcherTimer
    {
        readonly Dispatcher dispatcher = Deployment.Current.Dispatcher;
        Timer timer;
        bool running;
        int generation;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            lock (dispatcher)
            {
                if (!running)
                {
                    running = true;
                    Interlocked.Increment(ref dispatcher.RunningTimers);
                }
                int started = ++generation;
                if (timer != null)
                {
                    timer.Dispose();
                }
                timer = new Timer(_ => dispatcher.BeginInvoke(() => Elapsed(started)), null, Interval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (dispatcher)
            {
                if (running)
                {
                    running = false;
                    Interlocked.Decrement(ref dispatcher.RunningTimers);
                }
                generation++;
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        void Elapsed(int started)
        {
            if (!running || started != generation)
            {
                return;
            }
            if (Tick != null)
            {
                Tick(this, EventArgs.Empty);
            }
            if (running && started == generation)
            {
                Start();
            }
        }
    }
}
