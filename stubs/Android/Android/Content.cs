// Stand-in for Android.Content (Mono.Android): Context, Intent as a real data holder, and broadcast
// receivers; plus Android.Content.PM and Android.Content.Res as the head uses them. The work behind
// a Context (starting activities and services, system services) is the Phone's.
using System;
using Android.Host;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string AudioService = "audio";

        public virtual string PackageName => Phone.Package.Name;

        public virtual Context ApplicationContext => Android.App.Application.Context;

        public Java.Lang.Object GetSystemService(string name) => Phone.GetSystemService(name);

        public void StartActivity(Intent intent) => Phone.StartActivity(intent, null, -1);

        public void StartService(Intent intent) => Phone.StartService(intent);

        /// <summary>
        /// This is the same as StartService here. On Android, a service started this way must call
        /// StartForeground within a few seconds or the system raises an error for the app, and this
        /// stub does not enforce that.
        /// </summary>
        public void StartForegroundService(Intent intent) => Phone.StartService(intent);

        public void SendBroadcast(Intent intent) => Phone.SendBroadcast(intent);

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Phone.RegisterReceiver(receiver, filter);
            // This stub always returns null. Android returns the current sticky broadcast that
            // matches the filter, or null when there is none, so code that reads a sticky value
            // gets nothing here.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver) => Phone.UnregisterReceiver(receiver);
    }

    /// <summary>
    /// This stub holds a single action. Android's IntentFilter can also take further actions,
    /// categories and data rules, which this stub cannot hold.
    /// </summary>
    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) => Action = action;

        internal string Action { get; }
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTask = 0x8000,
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        Bundle extras;

        public Intent(Context context, Type type) => Component = type;

        public Intent(string action) => Action = action;

        public Intent(string action, Android.Net.Uri uri) : this(action) => Data = uri;

        internal Intent(Intent other)
        {
            Component = other.Component;
            Action = other.Action;
            Data = other.Data;
            Flags = other.Flags;
            if (other.extras != null)
                extras = new Bundle(other.extras);
        }

        // The class named by an explicit intent (Android's ComponentName).
        public Type Component { get; internal set; }

        public string Action { get; private set; }

        public Android.Net.Uri Data { get; }

        public string DataString => Data?.ToString();

        public ActivityFlags Flags { get; private set; }

        // A copy, as on Android: changing it does not change the intent.
        public Bundle Extras => extras == null ? null : new Bundle(extras);

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtras(Bundle bundle)
        {
            foreach (var pair in bundle.Values)
                Bundle().Values[pair.Key] = pair.Value;
            return this;
        }

        public Intent PutExtra(string name, int value)
        {
            Bundle().PutInt(name, value);
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            Bundle().PutString(name, value);
            return this;
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            Bundle().PutParcelable(name, value);
            return this;
        }

        // Android replaces the extras of a PendingIntent updated with FLAG_UPDATE_CURRENT.
        internal void ReplaceExtras(Intent from) => extras = from.extras == null ? null : new Bundle(from.extras);

        Bundle Bundle() => extras ??= new Bundle();

        public override string ToString() =>
            $"Intent {{ {(Action != null ? "act=" + Action + " " : "")}{(Data != null ? "dat=" + Data + " " : "")}{(Component != null ? "cmp=" + Component.Name + " " : "")}{(extras != null ? "(has extras) " : "")}}}";
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        UiMode = 0x200,
        ScreenSize = 0x400,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}

namespace Android.Content.Res
{
    public class ColorStateList : Java.Lang.Object
    {
        ColorStateList(Android.Graphics.Color color) => DefaultColor = color;

        public Android.Graphics.Color DefaultColor { get; }

        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color);
    }
}
