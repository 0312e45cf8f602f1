// Stand-ins for the Android start-up calls of three packages: glidex.forms (Android.Glide.Forms),
// Xamarin.Forms.Maps (Xamarin.FormsMaps) and Xamarin.Essentials (Xamarin.Essentials.Platform).
using System;
using Android.App;
using Android.Content.PM;
using Android.Host;
using Android.OS;

namespace Android.Glide
{
    public interface IGlideHandler
    {
    }

    // Glide loads Forms' images on a phone; no image is drawn here, so it only keeps its settings.
    public static class Forms
    {
        public static Activity Activity { get; private set; }

        public static IGlideHandler Handler { get; private set; }

        public static bool Debug { get; private set; }

        public static void Init(Activity activity, IGlideHandler handler = null, bool debug = false)
        {
            Activity = activity;
            Handler = handler;
            Debug = debug;
        }
    }
}

namespace Xamarin
{
    // The map renderer draws nothing here, so initialisation only records that it happened.
    public static class FormsMaps
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Activity activity, Bundle bundle) => IsInitialized = true;
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        // The activity on top, once Init has been called.
        public static Activity CurrentActivity => initialized ? Phone.TopActivity : null;

        static bool initialized;

        // Essentials reads the app's name and version from the package, and the OS version.
        public static void Init(Activity activity, Bundle bundle)
        {
            initialized = true;
            AppInfo.Name = Phone.Package.Label;
            AppInfo.VersionString = Phone.Package.VersionName;
            DeviceInfo.Version = new Version(Build.VERSION.Release.Contains('.') ? Build.VERSION.Release : Build.VERSION.Release + ".0");
        }

        // Permission requests are answered at once here (see Permissions), so none is waiting.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}
