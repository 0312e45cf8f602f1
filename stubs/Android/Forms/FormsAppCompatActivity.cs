// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity that shows a
// Forms Application. It hands the app to the Screen, passes on app links, back presses and the
// start / sleep / resume of the app.
using System;
using Android.App;
using Android.Content;
using Android.Host;
using Android.OS;
using AndroidX.AppCompat.App;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AppCompatActivity
    {
        Application application;
        bool started;
        bool asleep;

        /// <summary>
        /// These are kept but never used here, whereas the Forms activity inflates its toolbar and
        /// tabs from them.
        /// </summary>
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        protected override void OnCreate(Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized)
                throw new InvalidOperationException("Call Forms.Init (Activity, Bundle) before LoadApplication.");
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Screen.Show(application, this);
            CheckForAppLink(Intent);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application == null)
                return;
            if (!started)
                application.SendStart();
            else if (asleep)
                application.SendResume();
            started = true;
            asleep = false;
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (application == null || asleep)
                return;
            asleep = true;
            application.SendSleep();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            CheckForAppLink(intent);
        }

        /// <summary>
        /// Only the base runs here, whereas the Forms activity also hands each result to its
        /// registered callbacks.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data) =>
            base.OnActivityResult(requestCode, resultCode, data);

        public override void OnBackPressed()
        {
            if (!Screen.SendBack())
                base.OnBackPressed();
        }

        protected override void OnDestroy()
        {
            Screen.Hide(this);
            base.OnDestroy();
        }

        void CheckForAppLink(Intent intent)
        {
            if (intent?.Action == Intent.ActionView && intent.Data != null)
                application?.SendOnAppLinkRequestReceived(new Uri(intent.DataString));
        }
    }
}
