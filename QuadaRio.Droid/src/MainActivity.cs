/*
 * Hosts the Xamarin.Forms app on Android. OnCreate initializes the platform libraries, creates the
 * notification channel and copies the "site" and "address" extras of the launching intent into
 * static App properties before loading the Forms app. Because the activity is single-top, intents
 * that arrive while it is running go to OnNewIntent, which navigates straight away. The native
 * night mode is set from the Forms app's theme and updated whenever that theme changes, and
 * permission results are passed on to Xamarin.Essentials.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Glide;
using Android.OS;
using AndroidX.AppCompat.App;
using Xamarin.Essentials;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.Droid
{
    [Activity(Name = "com.x2wireless.QuadaRio.Droid.MainActivity", Label = "TALMENEX Wireless", Icon = "@mipmap/icon", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.UiMode, Theme = "@style/MainTheme.Splash", MainLauncher = true, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "x2wireless", DataHost = "password", AutoVerify = true)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        // Request code that OnActivityResult checks before looking at notification-policy access.
        internal const int DND_REQUEST_CODE = 10;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Replaces the splash theme named in the Activity attribute before base.OnCreate
            // builds any views.
            base.SetTheme(Resource.Style.MainTheme);
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Forms.Init(this, null, false);
            Xamarin.FormsMaps.Init(this, savedInstanceState);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();
            
            X2FirebaseService.CreateChannel(this);

            var extras = Intent?.Extras;
            // GetInt returns 0 for a missing key, so site is null only when the intent has no
            // extras at all.
            int? site = extras?.GetInt("site");
            string address = extras?.GetString("address");
            
            X2Log.WriteLine($"MainActivity.OnCreate {extras} | {site} | {address}");
            
            // A null site compares as false, so GoToSite is left unchanged. A missing key gives 0,
            // which is also rejected.
            if (site > 0)
                QuadaRio.App.GoToSite = site;

            // An address of "0" counts as no address, so the value is not stored.
            if (!string.IsNullOrWhiteSpace(address) && address != "0")
                QuadaRio.App.GoToAddress = address;
            
            LoadApplication(new QuadaRio.App());
            
            // Must come after LoadApplication, because QuadaRio.App.Current is only read once the
            // app exists. Later theme changes arrive through the event.
            SetTheme(QuadaRio.App.Current.UserAppTheme);
            QuadaRio.App.Current.RequestedThemeChanged += OnCurrentOnRequestedThemeChanged;
        }

        protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Notification-policy access only exists from API 23 (M), so older versions skip the
            // check.
            if (requestCode == DND_REQUEST_CODE && global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                var notificationManager = (NotificationManager)GetSystemService(NotificationService);
                if (notificationManager != null && notificationManager.IsNotificationPolicyAccessGranted)
                {
                    X2Log.WriteLine("Received permission");
                }
            }
            
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnNewIntent(Intent newIntent)
        {
            base.OnNewIntent(newIntent);
            var extras = newIntent?.Extras;
            int? site = extras?.GetInt("site");
            string address = extras?.GetString("address");

            X2Log.WriteLine($"MainActivity.OnNewIntent {extras} | {site} | {address}");

            // Unlike OnCreate, both values must be valid here. For example, site 5 with address
            // "0" returns without navigating.
            if (site == null || site <= 0 || string.IsNullOrWhiteSpace(address) || address == "0")
                return;
            
            // The navigation task is not awaited, so OnNewIntent returns before navigation
            // finishes.
            QuadaRio.App.Current.Context.NavigateToAddress(site.Value, address!).FireAndForget();
        }
        
        void OnCurrentOnRequestedThemeChanged(object sender, Xamarin.Forms.AppThemeChangedEventArgs e)
        {
            SetTheme(e.RequestedTheme);
        }
        void SetTheme(Xamarin.Forms.OSAppTheme theme)
        {
            // Unspecified and any other value fall back to following the system night mode.
            switch (theme)
            {
                case Xamarin.Forms.OSAppTheme.Dark:
                    AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightYes;
                    break;

                case Xamarin.Forms.OSAppTheme.Light:
                    AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightNo;
                    break;

                case Xamarin.Forms.OSAppTheme.Unspecified:
                default:
                    AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightFollowSystem;
                    break;
            }
        }
    }
}
