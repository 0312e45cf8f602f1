// Stand-in for Android.OS (Mono.Android): Bundle, Build, and the main Looper with its Handler. A
// Looper runs queued actions in time order on its own thread; its thread's SynchronizationContext
// posts to it, so an await on that thread comes back to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Android.OS
{
    public interface IBinder
    {
    }

    public interface IParcelable
    {
    }

    public enum BuildVersionCodes
    {
        M = 23,
        O = 26,
        OMr1 = 27,
        Tiramisu = 33,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API 33 with release "13" whatever the host runs, where a device reports its
            /// own installed version.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;

            public static string Release => "13";
        }
    }

    public sealed class Bundle : Java.Lang.Object, IParcelable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public Bundle()
        {
        }

        internal Bundle(Bundle other)
        {
            foreach (var pair in other.Values)
                Values[pair.Key] = pair.Value;
        }

        public string GetString(string key) => Values.TryGetValue(key, out var v) ? v as string : null;

        public string[] GetStringArray(string key) => Values.TryGetValue(key, out var v) ? v as string[] : null;

        public int GetInt(string key) => GetInt(key, 0);

        public int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;

        public Java.Lang.Object GetParcelable(string key) => Values.TryGetValue(key, out var v) ? v as Java.Lang.Object : null;

        public void PutInt(string key, int value) => Values[key] = value;

        public void PutString(string key, string value) => Values[key] = value;

        public void PutStringArray(string key, string[] value) => Values[key] = value;

        internal void PutParcelable(string key, IParcelable value) => Values[key] = value;

        public override string ToString() =>
            "Bundle[{" + string.Join(", ", Values.Select(p => p.Key + "=" + (p.Value is string[] a ? "[" + string.Join(", ", a) + "]" : p.Value))) + "}]";
    }

    public sealed class Looper
    {
        [ThreadStatic]
        static Looper current;
        static readonly Stopwatch clock = Stopwatch.StartNew();

        readonly object gate = new object();
        readonly List<(long Due, long Seq, Action Action)> queue = new List<(long, long, Action)>();
        long seq;
        bool quit;

        Looper()
        {
            Thread = Thread.CurrentThread;
            SyncContext = new LooperSynchronizationContext(this);
        }

        public static Looper MainLooper { get; private set; }

        public Thread Thread { get; }

        internal SynchronizationContext SyncContext { get; }

        // Runs after the queue has run out of due work (MessageQueue.IdleHandler).
        internal event Action Idle;

        // The exception that ended this looper's thread, as an uncaught one ends an Android app.
        internal Exception Crash { get; private set; }

        public static Looper MyLooper() => current;

        public static void Prepare()
        {
            if (current != null)
                throw new InvalidOperationException("Only one Looper may be created per thread");
            current = new Looper();
            SynchronizationContext.SetSynchronizationContext(current.SyncContext);
        }

        public static void PrepareMainLooper()
        {
            Prepare();
            MainLooper = current;
        }

        public static void Loop()
        {
            var me = current ?? throw new InvalidOperationException("No Looper; Looper.prepare() wasn't called on this thread.");
            while (me.Next() is Action action)
                me.Run(action);
        }

        /// <summary>
        /// On Android an uncaught exception in a looper callback ends the whole process. Here only
        /// this looper stops: the exception is kept in Crash and printed, then Quit makes later
        /// Handler posts return false.
        /// </summary>
        void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Crash = e;
                Console.Error.WriteLine($"FATAL EXCEPTION: {Thread.Name}\n{e}");
                Quit();
            }
        }

        // No queued work falls due within the next ms milliseconds.
        internal bool Quiet(long ms)
        {
            lock (gate)
                return queue.Count == 0 || queue[0].Due > clock.ElapsedMilliseconds + ms;
        }

        /// <summary>
        /// Android refuses to quit the main looper and throws IllegalStateException. This stub
        /// quits any looper, and work already queued is dropped because Next then returns null.
        /// </summary>
        public void Quit()
        {
            lock (gate)
            {
                quit = true;
                Monitor.PulseAll(gate);
            }
        }

        internal bool Enqueue(Action action, long delayMillis)
        {
            lock (gate)
            {
                if (quit)
                    return false;
                var item = (clock.ElapsedMilliseconds + Math.Max(0, delayMillis), seq++, action);
                var at = queue.FindIndex(q => q.Due > item.Item1);
                queue.Insert(at < 0 ? queue.Count : at, item);
                Monitor.PulseAll(gate);
                return true;
            }
        }

        Action Next()
        {
            var idleDone = false;
            while (true)
            {
                lock (gate)
                {
                    if (quit)
                        return null;
                    var now = clock.ElapsedMilliseconds;
                    if (queue.Count > 0 && queue[0].Due <= now)
                    {
                        var action = queue[0].Action;
                        queue.RemoveAt(0);
                        return action;
                    }
                    if (idleDone || Idle == null)
                    {
                        Monitor.Wait(gate, queue.Count > 0 ? (int)Math.Min(int.MaxValue, queue[0].Due - now) : Timeout.Infinite);
                        idleDone = false;
                        continue;
                    }
                }
                idleDone = true;
                if (Idle is Action idle)
                    Run(idle);
            }
        }

        sealed class LooperSynchronizationContext : SynchronizationContext
        {
            readonly Looper looper;

            public LooperSynchronizationContext(Looper looper) => this.looper = looper;

            public override void Post(SendOrPostCallback d, object state) => looper.Enqueue(() => d(state), 0);

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == looper.Thread)
                {
                    d(state);
                    return;
                }
                ExceptionDispatchInfo error = null;
                using var done = new ManualResetEventSlim();
                if (!looper.Enqueue(() => { try { d(state); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } }, 0))
                    throw new InvalidOperationException("The looper has quit");
                done.Wait();
                error?.Throw();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        public Handler(Looper looper) => this.looper = looper ?? throw new ArgumentNullException(nameof(looper));

        public bool Post(Action action) => looper.Enqueue(action, 0);

        public bool PostDelayed(Action action, long delayMillis) => looper.Enqueue(action, delayMillis);
    }
}
