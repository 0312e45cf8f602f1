/*
 * Collects (source, change name) notifications and delivers them later on the main thread to
 * responders subscribed to each source. QueueChange records the pair in changeSet and the source
 * once in changeSourceQueue, then QueueProcess arms a one-shot 1 ms timer. ProcessQueue drains the
 * sources queued so far, giving each responder every pending change name for a source in one
 * OnChangeSignaled call. Subscriptions hold weak references, so the service keeps neither side
 * alive, and dead entries are pruned on each Subscribe and Unsubscribe. All state is static, with
 * no locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;

namespace QuadaRio.Utils
{
    public static class ChangeSignalService
    {
        public static bool LogSubscriptions = true;
        public static bool LogChanges = false;

        //Defer: Done on next render frame
        //Batching: Multiple changes are sent as one signal
        //Queueing: Changes are still given one-by-one

        private static readonly List<Subscription> subscriptions = new List<Subscription>();

        /// <summary>
        /// Holds each pending source at most once, in order of its first pending change; during a
        /// drain a null entry marks where the current batch ends.
        /// </summary>
        private static readonly Queue<object> changeSourceQueue = new Queue<object>();
        /// <summary>
        /// Pending pairs; repeating a pair before its source is processed adds nothing, so each
        /// change name is delivered once per batch.
        /// </summary>
        private static readonly HashSet<(object source, string change)> changeSet =
            new HashSet<(object source, string change)>();

        /// <summary>
        /// True from the moment a timer is armed until ProcessQueue starts, so at most one timer is
        /// pending at a time.
        /// </summary>
        private static bool isQueued = false;

        public static void PrintSubscriptions()
        {
            X2Log.WriteDebugLine($"ChangeSignalService: {subscriptions.Count} subscriptions");
            subscriptions.ForEach(s =>
            {
                bool gotTargets = s.TryGet(out object source, out IChangeSignalResponder responder);
                X2Log.WriteDebugLine($"ChangeSignalService: {gotTargets} = {source} -> {responder}");
            });
        }

        public static void CleanSubscriptions()
        {
            // Removes a subscription as soon as either its source or its responder has been
            // collected.
            int removedCount = subscriptions.RemoveAll(sub => !sub.TryGet(out _, out _));
            if (removedCount > 0 && LogSubscriptions)
            {
                X2Log.WriteDebugLine(
                    $"ChangeSignalService: {removedCount} subscriptions removed ({subscriptions.Count} subscriptions)");
            }
        }

        public static void Subscribe(object source, IChangeSignalResponder responder)
        {
            if (source == null || responder == null)
            {
                return;
            }
            // Subscribing the same pair twice keeps one entry, so the responder is called once per
            // batch rather than twice.
            if (subscriptions.FirstOrDefault(sub => sub.SameAs(source, responder)) == null)
            {
                subscriptions.Add(new Subscription(source, responder));
            }
            CleanSubscriptions();
            if (LogSubscriptions)
            {
                X2Log.WriteDebugLine($"ChangeSignalService: {responder} subscribed to {source} ({subscriptions.Count} subscriptions)");
            }
        }

        public static void Unsubscribe(object source, IChangeSignalResponder responder)
        {
            if (source == null || responder == null)
            {
                return;
            }
            subscriptions.RemoveAll(sub => sub.SameAs(source, responder));
            CleanSubscriptions();
            if (LogSubscriptions)
            {
                X2Log.WriteDebugLine(
                    $"ChangeSignalService: Removed {responder} subscription to {source} ({subscriptions.Count} subscriptions)");
            }
        }

        public static void QueueChange(object source, string change)
        {
            if (!changeSet.Add((source, change)))
            {
                // Don't queue duplicates
                return;
            }

            // Queue changed object
            if (!changeSourceQueue.Contains(source))
            {
                // A source already waiting is not queued again; its new change name joins the same
                // delivery.
                changeSourceQueue.Enqueue(source);
            }

            // Perform after a timer -- Forms is buggy and need that render frame to catch up
            QueueProcess();
        }

        private static void QueueProcess()
        {
            if (isQueued)
            {
                return;
            }

            // The callback returns false, so the timer fires once; the work itself is moved onto
            // the main thread.
            Device.StartTimer(TimeSpan.FromMilliseconds(1), () =>
            {
                Device.InvokeOnMainThreadAsync(ProcessQueue);
                return false;
            });
            isQueued = true;
        }

        private static async Task ProcessQueue()
        {
            // Cleared first so changes queued by responders during this drain can arm another
            // pass.
            isQueued = false;

            // Example: queue [A, B] becomes [A, B, null]; if A's responder queues C, the queue
            // becomes [B, null, C], this pass stops at null and C waits for the next pass.
            changeSourceQueue.Enqueue(null); // Marker for end of queue

            // Yielding between sources lets the main thread handle other work in the middle of a
            // long drain.
            while (await ProcessOne())
            {
                await Task.Yield();
            }

            // Process changes in queue
            if (changeSourceQueue.Count > 0)
            {
                QueueProcess();
            }
        }

        private static async Task<bool> ProcessOne()
        {
            object source = changeSourceQueue.Dequeue();
            if (source == null) // We have processed all in the queue so far
            {
                return false;
            }

            // Names are copied before removal, so the same change queued again from inside a
            // callback is accepted and delivered in a later pass. Sources are matched by
            // reference, and name order follows the HashSet rather than queueing order.
            string[] changes = changeSet.Where(pair => pair.source == source).Select(pair => pair.change).ToArray();
            changeSet.RemoveWhere(pair => pair.source == source);

            // Send to responder
            IChangeSignalResponder[] responders =
                subscriptions
                    .Select(sub => sub.TryGet(out object s, out IChangeSignalResponder r) && s == source ? r : null)
                    .Where(r => r != null).ToArray();
            // With no live responder the source's changes are still taken out of the set and
            // dropped.
            if (responders.Length > 0)
            {
                X2Log.WriteDebugLine($"ChangeSignalService: {source} - [{string.Join(", ", changes)}] - {responders.Length} responders");
                foreach (IChangeSignalResponder responder in responders)
                {
                    if (LogChanges)
                    {
                        X2Log.WriteDebugLine($"   Invoking callback on {responder}");
                    }

                    // A throwing responder is logged and reported, and the remaining responders
                    // for this source still run.
                    try
                    {
                        responder.OnChangeSignaled(source, changes);
                    }
                    catch (Exception e)
                    {
                        X2Log.WriteDebugLine($"ChangeSignalService | Exception from responder | {source} - [{string.Join(", ", changes)}]");
                        X2Log.TrackError(e, new Dictionary<string, string>
                        {
                            { "Category", "ProcessOneChange" },
                            { "Source", source.ToString() },
                            { "Responder", responder.ToString() }
                        });
                    }

                    await Task.Yield();
                }
            }

            // Counts the null marker too, so the loop goes on until the marker is dequeued.
            return changeSourceQueue.Count > 0;
        }

        #region Subscriptions

        /// <summary>
        /// One weak pair; a subscription counts as live only while both targets can still be
        /// fetched.
        /// </summary>
        private class Subscription
        {
            public WeakReference<object> sourceRef;
            public WeakReference<IChangeSignalResponder> responderRef;

            public Subscription(object source, IChangeSignalResponder responder)
            {
                this.sourceRef = new WeakReference<object>(source);
                this.responderRef = new WeakReference<IChangeSignalResponder>(responder);
            }

            public bool TryGet(out object source, out IChangeSignalResponder responder)
            {
                bool gotSource    = sourceRef.TryGetTarget(out source);
                bool gotResponder = responderRef.TryGetTarget(out responder);
                return gotSource && gotResponder;
            }

            /// <summary>
            /// Compares by reference, and a subscription with a collected target never matches;
            /// such entries are removed by CleanSubscriptions instead.
            /// </summary>
            public bool SameAs(object other_source, IChangeSignalResponder other_responder)
            {
                if (!TryGet(out object source, out IChangeSignalResponder responder))
                {
                    return false;
                }

                return source == other_source && responder == other_responder;
            }
        }

        #endregion
    }
}
