// Stand-in for Android.App's components (Mono.Android): Activity, Application, Service, and the
// manifest attributes that declare them. The Phone creates them and drives their lifecycles.
using System;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    public enum StartCommandResult
    {
        StickyCompatibility = 0,
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3,
    }

    public class Application : Context
    {
        public Application()
        {
        }

        /// <summary>
        /// This stub ignores both arguments, whereas in Xamarin.Android this constructor wraps the
        /// existing Java object that the handle refers to.
        /// </summary>
        protected Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        /// <summary>
        /// In this stub it is null until set inside the stub's assembly, whereas in Xamarin.Android
        /// it gives the running application's context.
        /// </summary>
        public static Context Context { get; internal set; }

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }

        public Window Window { get; } = new Window();

        public int ThemeResId { get; private set; }

        public View ContentView { get; private set; }

        public bool ShowWhenLocked { get; private set; }

        public bool TurnScreenOn { get; private set; }

        public bool IsFinishing { get; internal set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual void OnBackPressed() => Finish();

        public virtual void SetTheme(int resId) => ThemeResId = resId;

        public void SetContentView(int layoutResID) => ContentView = LayoutInflater.Inflate(this, layoutResID);

        public bool RequestWindowFeature(WindowFeatures featureId)
        {
            // In this stub it always succeeds and never checks order, unlike Android, which throws
            // if a feature is requested after content is added.
            Window.Features |= featureId;
            return true;
        }

        /// <summary>
        /// This stub only records the flag, whereas on Android it lets the activity show on top of
        /// the lock screen.
        /// </summary>
        public void SetShowWhenLocked(bool showWhenLocked) => ShowWhenLocked = showWhenLocked;

        /// <summary>
        /// This stub likewise only records the flag, whereas Android turns the screen on when the
        /// activity resumes.
        /// </summary>
        public void SetTurnScreenOn(bool turnScreenOn) => TurnScreenOn = turnScreenOn;

        public T FindViewById<T>(int id) where T : View => ContentView?.FindViewById<T>(id);

        public void StartActivityForResult(Intent intent, int requestCode) => Phone.StartActivity(intent, this, requestCode);

        public void Finish() => Phone.Finish(this);

        public void FinishAffinity() => Phone.FinishAll();

        internal void PerformCreate(Bundle state) => OnCreate(state);

        internal void PerformStart() => OnStart();

        internal void PerformResume() => OnResume();

        internal void PerformPause() => OnPause();

        internal void PerformStop() => OnStop();

        internal void PerformDestroy()
        {
            OnDestroy();
            // Views that leave the screen stop their animations.
            ContentView?.Detach();
        }

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy()
        {
        }

        public void StartForeground(int id, Notification notification) => Phone.StartForeground(this, id, notification);

        public void StopForeground(bool removeNotification) => Phone.StopForeground(this, removeNotification);

        public bool StopSelfResult(int startId) => Phone.StopService(this, startId);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public string Icon { get; set; }

        public string Theme { get; set; }

        public LaunchMode LaunchMode { get; set; }

        public bool ShowForAllUsers { get; set; }

        public ConfigChanges ConfigurationChanges { get; set; }

        public bool MainLauncher { get; set; }

        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }

        public string[] Categories { get; set; }

        public string DataScheme { get; set; }

        public string DataHost { get; set; }

        public bool AutoVerify { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }

        public bool Exported { get; set; }

        public bool DirectBootAware { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;

        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
    }
}
