// Stand-in for the AndroidX libraries the head uses (AppCompat, Core, ConstraintLayout):
// AppCompatActivity, the app-wide night mode, NotificationCompat.Builder and ContextCompat.
using Android.App;
using Android.Content;
using Android.Views;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity
    {
    }

    public static class AppCompatDelegate
    {
        public const int ModeNightFollowSystem = -1;
        public const int ModeNightNo = 1;
        public const int ModeNightYes = 2;

        /// <summary>
        /// Starts at ModeNightFollowSystem here, whereas AppCompat starts at
        /// MODE_NIGHT_UNSPECIFIED.
        /// </summary>
        public static int DefaultNightMode { get; set; } = ModeNightFollowSystem;
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public const int PriorityMax = 2;

        public class Style : Java.Lang.Object
        {
        }

        public class DecoratedCustomViewStyle : Style
        {
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();

            public Builder(Context context, string channelId) => n.ChannelId = channelId;

            public Style Style { get; private set; }

            public bool LightsSet { get; private set; }

            public Builder SetContentTitle(string title) => Set(() => n.Title = title);

            public Builder SetContentText(string text) => Set(() => n.Text = text);

            public Builder SetSmallIcon(int icon) => Set(() => n.SmallIcon = icon);

            public Builder SetContentIntent(PendingIntent intent) => Set(() => n.ContentIntent = intent);

            public Builder SetDeleteIntent(PendingIntent intent) => Set(() => n.DeleteIntent = intent);

            /// <summary>
            /// highPriority is ignored here, whereas AndroidX sets the notification's high-priority
            /// flag from it.
            /// </summary>
            public Builder SetFullScreenIntent(PendingIntent intent, bool highPriority) => Set(() => n.FullScreenIntent = intent);

            public Builder SetColor(int argb) => Set(() => n.Color = argb);

            public Builder SetColorized(bool colorize) => Set(() => n.Colorized = colorize);

            public Builder SetStyle(Style style) => Set(() => Style = style);

            public Builder SetVibrate(long[] pattern) => Set(() => n.Vibrate = pattern);

            /// <summary>
            /// The colour and timings are dropped and only LightsSet marks the call, whereas
            /// AndroidX stores them as the notification's LED settings.
            /// </summary>
            public Builder SetLights(int argb, int onMs, int offMs) => Set(() => LightsSet = true);

            public Builder SetSound(Android.Net.Uri sound) => Set(() => n.Sound = sound);

            public Builder SetPriority(int priority) => Set(() => n.Priority = priority);

            public Builder SetCategory(string category) => Set(() => n.Category = category);

            public Builder SetAutoCancel(bool autoCancel) => Set(() => n.AutoCancel = autoCancel);

            /// <summary>
            /// The Style and the lights stay on the builder, whereas AndroidX applies both to the
            /// Notification it builds.
            /// </summary>
            public Notification Build() => new Notification
            {
                ChannelId = n.ChannelId, Title = n.Title, Text = n.Text, SmallIcon = n.SmallIcon,
                ContentIntent = n.ContentIntent, DeleteIntent = n.DeleteIntent, FullScreenIntent = n.FullScreenIntent,
                Color = n.Color, Colorized = n.Colorized, Vibrate = n.Vibrate, Sound = n.Sound,
                Priority = n.Priority, Category = n.Category, AutoCancel = n.AutoCancel,
            };

            Builder Set(System.Action set)
            {
                set();
                return this;
            }
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static int GetColor(Context context, int id)
        {
            var (type, name) = Android.Runtime.ResourceIdManager.Lookup(id);
            return AppResources.Color($"@{type}/{name}");
        }
    }
}

namespace AndroidX.ConstraintLayout.Widget
{
    public class ConstraintLayout : View
    {
        public ConstraintLayout(Context context) : base(context)
        {
        }
    }
}
