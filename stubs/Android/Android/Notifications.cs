// Stand-in for Android.App's notification parts (Mono.Android): NotificationManager keeps the
// channels, the posted notifications and the do-not-disturb state; PendingIntent can be sent.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.Media;
using Android.OS;

namespace Android.App
{
    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x04000000,
        UpdateCurrent = 0x08000000,
        CancelCurrent = 0x10000000,
        NoCreate = 0x20000000,
        OneShot = 0x40000000,
    }

    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
        Max = 5,
    }

    public enum NotificationVisibility
    {
        Secret = -1,
        Private = 0,
        Public = 1,
    }

    public enum InterruptionFilter
    {
        Unknown = 0,
        All = 1,
        Priority = 2,
        None = 3,
        Alarms = 4,
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; internal set; }

        public NotificationImportance Importance { get; }

        public string Description { get; set; }

        /// <summary>
        /// This defaults to Private here. An Android channel defaults to no override of the
        /// lock-screen visibility, a value this enum does not have.
        /// </summary>
        public NotificationVisibility LockscreenVisibility { get; set; }

        public int LightColor { get; set; }

        public bool VibrationEnabled { get; private set; }

        public bool LightsEnabled { get; private set; }

        public long[] VibrationPattern { get; private set; }

        public Android.Net.Uri Sound { get; private set; }

        public AudioAttributes AudioAttributes { get; private set; }

        public bool BypassDnd { get; private set; }

        public void EnableVibration(bool vibration) => VibrationEnabled = vibration;

        public void EnableLights(bool lights) => LightsEnabled = lights;

        public void SetVibrationPattern(long[] pattern)
        {
            VibrationEnabled = pattern != null && pattern.Length > 0;
            VibrationPattern = pattern;
        }

        public void SetSound(Android.Net.Uri sound, AudioAttributes audioAttributes)
        {
            Sound = sound;
            AudioAttributes = audioAttributes;
        }

        public void SetBypassDnd(bool bypassDnd) => BypassDnd = bypassDnd;
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }

        public string Title { get; internal set; }

        public string Text { get; internal set; }

        public int SmallIcon { get; internal set; }

        public PendingIntent ContentIntent { get; internal set; }

        public PendingIntent DeleteIntent { get; internal set; }

        public PendingIntent FullScreenIntent { get; internal set; }

        public int Color { get; internal set; }

        public bool Colorized { get; internal set; }

        public long[] Vibrate { get; internal set; }

        public Android.Net.Uri Sound { get; internal set; }

        public int Priority { get; internal set; }

        public string Category { get; internal set; }

        public bool AutoCancel { get; internal set; }

        public override string ToString() => $"[{ChannelId}] {Title} | {Text}";
    }

    public class NotificationManager : Java.Lang.Object
    {
        readonly object gate = new object();
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        readonly Dictionary<int, Notification> posted = new Dictionary<int, Notification>();
        InterruptionFilter filter = InterruptionFilter.All;
        Policy policy = new Policy(0, 0, 0);

        internal NotificationManager()
        {
        }

        public InterruptionFilter CurrentInterruptionFilter
        {
            get { lock (gate) return filter; }
        }

        // The user grants it in the system settings (Phone.GrantNotificationPolicyAccess).
        public bool IsNotificationPolicyAccessGranted { get; internal set; }

        public const string ActionNotificationPolicyAccessGrantedChanged = "android.app.action.NOTIFICATION_POLICY_ACCESS_GRANTED_CHANGED";

        public Policy NotificationPolicy
        {
            get { lock (gate) return policy; }
            set
            {
                CheckAccess();
                lock (gate)
                    policy = value;
            }
        }

        public IReadOnlyDictionary<int, Notification> ActiveNotifications
        {
            get { lock (gate) return new Dictionary<int, Notification>(posted); }
        }

        public NotificationChannel GetNotificationChannel(string channelId)
        {
            lock (gate)
                return channels.TryGetValue(channelId, out var channel) ? channel : null;
        }

        public void SetInterruptionFilter(InterruptionFilter interruptionFilter)
        {
            CheckAccess();
            lock (gate)
                filter = interruptionFilter;
            Phone.Print($"Do not disturb: {interruptionFilter}");
        }

        // Set by the user in the system settings, which needs no access.
        internal void UserSetInterruptionFilter(InterruptionFilter interruptionFilter)
        {
            lock (gate)
                filter = interruptionFilter;
        }

        // Creating an existing channel again only renames it; the user's settings stay.
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            // Android also applies a lower importance from the new channel when the user has not
            // changed the existing one. This stub keeps the first importance in every case.
            lock (gate)
            {
                if (channels.TryGetValue(channel.Id, out var existing))
                {
                    existing.Name = channel.Name;
                    existing.Description = channel.Description;
                }
                else
                    channels[channel.Id] = channel;
            }
        }

        public void Notify(int id, Notification notification)
        {
            lock (gate)
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O && !channels.ContainsKey(notification.ChannelId ?? ""))
                {
                    Console.Error.WriteLine($"NotificationService: No Channel found for channel \"{notification.ChannelId}\", notification #{id} not posted");
                    return;
                }
                posted[id] = notification;
            }
            Phone.Print($"Notification #{id} {notification}");
            // A full-screen intent opens its screen at once when the phone is locked.
            if (notification.FullScreenIntent != null && Phone.Locked)
                notification.FullScreenIntent.Send();
        }

        public void Cancel(int id)
        {
            bool removed;
            lock (gate)
                removed = posted.Remove(id);
            if (removed)
                Phone.Print($"Notification #{id} removed");
        }

        // The user taps a posted notification: its content intent is sent, and auto-cancel removes it.
        public void Tap(int id)
        {
            var n = ActiveNotifications.TryGetValue(id, out var found) ? found : throw new ArgumentException($"No notification #{id}");
            if (n.AutoCancel)
                Cancel(id);
            (n.ContentIntent ?? n.FullScreenIntent)?.Send();
        }

        // The user swipes a posted notification away: it is removed and its delete intent is sent.
        public void Dismiss(int id)
        {
            var n = ActiveNotifications.TryGetValue(id, out var found) ? found : throw new ArgumentException($"No notification #{id}");
            Cancel(id);
            n.DeleteIntent?.Send();
        }

        void CheckAccess()
        {
            if (!IsNotificationPolicyAccessGranted)
                throw new Java.Lang.SecurityException("Notification policy access denied");
        }

        public class Policy : Java.Lang.Object, IParcelable
        {
            public Policy(int priorityCategories, int priorityCallSenders, int priorityMessageSenders)
            {
                PriorityCategories = priorityCategories;
                PriorityCallSenders = priorityCallSenders;
                PriorityMessageSenders = priorityMessageSenders;
            }

            public int PriorityCategories { get; }

            public int PriorityCallSenders { get; }

            public int PriorityMessageSenders { get; }
        }
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        static readonly List<PendingIntent> all = new List<PendingIntent>();

        readonly bool service;

        PendingIntent(bool service, int requestCode, Intent intent)
        {
            this.service = service;
            RequestCode = requestCode;
            Intent = intent;
        }

        public int RequestCode { get; }

        public Intent Intent { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            Get(false, requestCode, intent, flags);

        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            Get(true, requestCode, intent, flags);

        // One PendingIntent per kind, request code and intent (action, data, class); extras do not
        // count. An existing one keeps its extras unless the caller asks to update them.
        static PendingIntent Get(bool service, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // There is no check on Immutable here. Android throws IllegalArgumentException for
            // apps targeting Android 12 or later when neither Immutable nor Mutable is given.
            lock (all)
            {
                var existing = all.FirstOrDefault(p => p.service == service && p.RequestCode == requestCode &&
                    p.Intent.Action == intent.Action && p.Intent.Component == intent.Component && p.Intent.DataString == intent.DataString);
                if (existing != null && (flags & PendingIntentFlags.CancelCurrent) != 0)
                {
                    // Android also cancels the old PendingIntent, so holders of it can no longer
                    // send it. Here it is only dropped from the list, and its Send still works.
                    all.Remove(existing);
                    existing = null;
                }
                if (existing != null)
                {
                    if ((flags & PendingIntentFlags.UpdateCurrent) != 0)
                        existing.Intent.ReplaceExtras(intent);
                    return existing;
                }
                if ((flags & PendingIntentFlags.NoCreate) != 0)
                    return null;
                var created = new PendingIntent(service, requestCode, new Intent(intent));
                all.Add(created);
                return created;
            }
        }

        /// <summary>
        /// Every call starts the intent again. Android cancels a OneShot PendingIntent after its
        /// first send, a flag this stub does not keep.
        /// </summary>
        public void Send()
        {
            Intent intent;
            lock (all)
                intent = new Intent(Intent);
            if (service)
                Phone.StartService(intent);
            else
                Phone.StartActivity(intent.AddFlags(ActivityFlags.NewTask), null, -1);
        }
    }
}
