// The Android head's jobs on the phone stand-in: its channels, pushes, the alarm screen and sound
// service, the push token, do-not-disturb access, the theme and the entry renderer.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Host;
using AndroidX.AppCompat.App;
using Firebase.Messaging;
using QuadaRio.Droid;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels;
using QuadaRio.ViewModels.SiteVM;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using AView = Android.Views.View;
using Stream = Android.Media.Stream;
using TextView = Android.Widget.TextView;

namespace QuadaRio.Tests
{
    /// <summary>
    /// Each test puts the app in a known state first with App.SignedOut or App.SignIn. Phone-wide
    /// settings a test changes (lock, do-not-disturb filter, policy access, theme, saved levels)
    /// are put back in a finally block, because every test in the run shares the one booted phone,
    /// and the assembly runs its tests one at a time.
    /// </summary>
    public class HeadTests
    {
        /// <summary>
        /// Device addresses used throughout: the first always goes with site_id 1 and the second
        /// with site_id 2, so a push's address and site agree.
        /// </summary>
        const string KitchenSmoke = "X2.LORA.70B3D5E75E00A101", WellLevel = "X2.LORA.70B3D5E75E00B204";

        static NotificationManager Notifications => Phone.NotificationManager;

        /// <summary>
        /// Read from the phone's audio manager on each access; the alarm tests expect 5 while the
        /// alarm sounds and the value they set beforehand once it stops.
        /// </summary>
        static int Volume => Phone.AudioManager.GetStreamVolume(Stream.Notification);

        /// <summary>
        /// True while an AlarmSoundService instance is among the phone's running services; tests
        /// wait on it with App.WaitFor rather than asserting at once.
        /// </summary>
        static bool Sounding => Phone.RunningServices.Any(s => s is AlarmSoundService);

        // FCM hands the push to the app; the notification it posted comes back.
        static KeyValuePair<int, Notification> Push(params (string Key, string Value)[] data)
        {
            // The keys already shown are saved first, so the new notification can be picked out
            // even when earlier tests left others in place.
            var before = Notifications.ActiveNotifications.Keys.ToList();
            // Waits until the push has been handed to the app before the notifications are read.
            Phone.ReceivePush(data.ToDictionary(d => d.Key, d => d.Value)).Wait();
            // Single throws unless exactly one new notification appears; the sound service's own
            // notification, with its fixed title, is left out so that an alarm push still returns
            // only the push's own notification.
            return Notifications.ActiveNotifications.Single(n => !before.Contains(n.Key) && n.Value.Title != "BravaLor Alarm");
        }

        /// <summary>
        /// A fire alarm on site 1 whose sub_title and extra each hold two lines; the locked-phone
        /// test shows how these lines are split across the alarm screen and joined in the
        /// notification.
        /// </summary>
        static KeyValuePair<int, Notification> FireAlarm() =>
            Push(("site_id", "1"), ("address", KitchenSmoke), ("status", "alarm:fire"), ("title", "Fire"), ("sub_title", "Kitchen smoke.\nStorgatan 12"), ("extra", "Call 112\nKey at the neighbour"));

        /// <summary>
        /// While another page is shown, the binding context is not an AddressViewModel and the
        /// condition stays false until the address page for that id appears.
        /// </summary>
        static void WaitForAddress(string id) =>
            App.WaitFor(() => (App.Page?.BindingContext as AddressViewModel)?.Address.ID == id, $"address {id}");

        // The user closes every screen of the app; the process keeps running.
        static void CloseApp()
        {
            // FinishAffinity finishes the top activity and those below it in its task; with no
            // activity on top, nothing is called.
            Phone.Invoke(() => Phone.TopActivity?.FinishAffinity());
            App.WaitFor(() => Phone.TopActivity == null, "the app closed");
        }

        [Fact]
        public void TheLauncherCreatesTheDefaultAndTheAlarmChannel()
        {
            // Starting the app is what creates the channels; they are looked up by the exact ids
            // the head gives them.
            App.SignedOut();
            var standard = Notifications.GetNotificationChannel("default_x2_channel");
            var alarm = Notifications.GetNotificationChannel("alarm");
            Assert.Equal((I18n.AndroidChannelDefault, NotificationImportance.Default, true), (standard.Name, standard.Importance, standard.VibrationEnabled));
            Assert.Equal((I18n.AndroidChannelAlarm, NotificationImportance.High, NotificationVisibility.Public, true), (alarm.Name, alarm.Importance, alarm.LockscreenVisibility, alarm.BypassDnd));
            // The alarm channel's sound is the packaged siren, addressed by an android.resource
            // URI built from the package name.
            Assert.Equal(($"android.resource://{Phone.Package.Name}/raw/siren", Android.Media.AudioUsageKind.Notification), (alarm.Sound.ToString(), alarm.AudioAttributes.Usage));
            Assert.NotNull(Phone.Package.Assembly.GetManifestResourceStream("Resources/raw/siren.wav"));
            // Android vibration patterns alternate wait and vibrate durations in milliseconds:
            // wait 0, vibrate 100, wait 100.
            Assert.Equal(new long[] { 0, 100, 100 }, alarm.VibrationPattern);
        }

        [Fact]
        public void ATappedPushTakesTheRunningAppToItsAddress()
        {
            App.SignIn("anna", "anna1234");
            // The active site is loaded after the main page appears, so the test waits for it
            // before reading its ID.
            App.WaitFor(() => QuadaRio.App.Current.Context.ActiveSite != null, "a site");
            // Kept so the end of the test can check that the tap reused this activity instead of
            // starting a new one.
            var main = Phone.TopActivity;
            // An address of the other site, which the app switches to.
            var (site, address) = Phone.Invoke(() => QuadaRio.App.Current.Context.ActiveSite.ID) == 1 ? ("2", WellLevel) : ("1", KitchenSmoke);
            var (id, n) = Push(("site_id", site), ("address", address), ("subject", "Well level"), ("title", " "), ("message", "Level low"), ("status", "fault"));
            // With a blank title, the subject becomes the notification title and the message its
            // text, on the default channel.
            Assert.Equal(("default_x2_channel", "Well level", "Level low"), (n.ChannelId, n.Title, n.Text));
            // A newer push of the current site waits beside it; the older one still opens its own address.
            Push(("site_id", site == "1" ? "2" : "1"), ("address", site == "1" ? WellLevel : KitchenSmoke), ("title", "Fault"));
            Notifications.Tap(id);
            WaitForAddress(address);
            Assert.Same(main, Phone.TopActivity);
            // Tapping removes the notification.
            Assert.False(Notifications.ActiveNotifications.ContainsKey(id));
        }

        [Fact]
        public void ATappedPushStartsAClosedAppAtItsSiteAndAddress()
        {
            App.SignedOut();
            // The other of anna's two sites than the one she saw last, which a start would pick by itself.
            var (site, address) = Preferences.Get("last_site_id", 0) == 1 ? (2, WellLevel) : (1, KitchenSmoke);
            // Only the activities close; the push then reaches a running process that shows no
            // screen.
            CloseApp();
            var (id, n) = Push(("site_id", site.ToString()), ("address", address), ("title", "Fault"));
            // A push without a message key gets an empty text, not null.
            Assert.Equal(("Fault", ""), (n.Title, n.Text));
            Notifications.Tap(id);
            // SignedOut forgot the stored password, so the tap opens the login page; after login
            // the app goes to the pushed site rather than the one stored as last seen.
            App.WaitForPage<Views.BeforeLogin.LoginView>();
            App.Type("UserName", "anna");
            App.Type("Password", "anna1234");
            App.Tap("Login");
            WaitForAddress(address);
            Assert.Equal(site, Phone.Invoke(() => QuadaRio.App.Current.Context.ActiveSite.ID));
        }

        [Fact]
        public void ACriticalPushOnALockedPhoneShowsTheAlarmUntilItsButtonOpensTheAddress()
        {
            App.SignIn("anna", "anna1234");
            // Access granted, the Priority filter and volume 2 are the settings the alarm
            // overrides while it sounds and must restore afterwards.
            Phone.SetNotificationPolicyAccess(true);
            Phone.SetInterruptionFilter(InterruptionFilter.Priority);
            Phone.AudioManager.SetStreamVolume(Stream.Notification, 2, 0);
            // The alarm screen is expected only on a locked phone; the other tests see it only
            // while Locked is true.
            Phone.Locked = true;
            try
            {
                var (id, n) = FireAlarm();
                // The notification text joins the two sub_title lines with the line break removed.
                Assert.Equal(("alarm", "Fire", "Kitchen smoke.Storgatan 12"), (n.ChannelId, n.Title, n.Text));
                App.WaitFor(() => Phone.TopActivity is AlarmActivity && Sounding, "the alarm screen and its sound");
                // While the alarm sounds, the filter is lifted to All and the notification volume
                // is raised to 5.
                Assert.Equal((InterruptionFilter.All, 5), (Notifications.CurrentInterruptionFilter, Volume));
                // The sound service posts its own notification under a fixed title next to the
                // push's.
                Assert.Contains(Notifications.ActiveNotifications.Values, x => x.Title == "BravaLor Alarm");

                var alarm = Phone.TopActivity;
                var layout = Phone.Invoke(() => alarm.FindViewById<AView>(QuadaRio.Droid.Resource.Id.alarm_layout));
                // The layout's background is an AnimationDrawable; its running state is what the
                // screen's flashing means.
                App.WaitFor(() => ((Android.Graphics.Drawables.AnimationDrawable)layout.Background).IsRunning, "the flashing");
                string Text(int view) => Phone.Invoke(() => alarm.FindViewById<TextView>(view).Text);
                // The screen shows the translated status code (with the status_ prefix), each
                // sub_title line in its own view, only the first line of extra, and the translated
                // button caption.
                Assert.Equal(new[] { Phone.Invoke(() => QuadaRio.App.TranslateCode("status_alarm:fire")), "Kitchen smoke", "Storgatan 12", "Call 112", I18n.ShowAlarm },
                    new[] { Resource.Id.textViewMessageTitleAlarm, Resource.Id.textViewSubtitle1, Resource.Id.textViewSubtitle2, Resource.Id.textViewExtra, Resource.Id.buttonShowAlarm }.Select(Text));

                // PerformClick runs the button's click handling as a user's tap would.
                Phone.Invoke(() => alarm.FindViewById<Android.Widget.Button>(Resource.Id.buttonShowAlarm).PerformClick());
                App.WaitFor(() => !Sounding && Phone.TopActivity is MainActivity, "the app without the alarm");
                // The filter and the volume the user had before the alarm are back.
                Assert.Equal((InterruptionFilter.Priority, 2), (Notifications.CurrentInterruptionFilter, Volume));
                // Both the push and the sound service's notification are gone.
                Assert.DoesNotContain(Notifications.ActiveNotifications, x => x.Key == id || x.Value.Title == "BravaLor Alarm");
                WaitForAddress(KitchenSmoke);
            }
            finally
            {
                // Restored whatever the assertions did, so later tests find an unlocked phone with
                // the default filter and no access.
                Phone.Locked = false;
                Phone.SetInterruptionFilter(InterruptionFilter.All);
                Phone.SetNotificationPolicyAccess(false);
            }
        }

        [Fact]
        public void DismissingTheAlarmOrClosingItsScreenStopsTheSound()
        {
            App.SignedOut();
            // A volume other than 5 makes the raise and the restore visible.
            Phone.AudioManager.SetStreamVolume(Stream.Notification, 3, 0);
            var (first, _) = FireAlarm();
            App.WaitFor(() => Sounding, "the alarm sound");
            Assert.Equal(5, Volume);
            // A second alarm while the first sounds takes its place; the user's volume still comes back.
            var (id, _) = FireAlarm();
            // Dismissing the second alarm stops the sound and restores 3, not the raised 5 that
            // was current when it arrived.
            Notifications.Dismiss(id);
            App.WaitFor(() => !Sounding, "the sound stopped");
            Assert.Equal(3, Volume);
            // The second alarm replaced the first, so the first notification is gone too.
            Assert.False(Notifications.ActiveNotifications.ContainsKey(first));

            // Locked only long enough for the alarm screen to open; the screen then stays on top
            // after unlocking.
            Phone.Locked = true;
            try
            {
                (id, _) = FireAlarm();
                App.WaitFor(() => Phone.TopActivity is AlarmActivity && Sounding, "the alarm screen");
            }
            finally
            {
                Phone.Locked = false;
            }
            // Leaving the alarm screen with Back stops the sound and removes its notification just
            // as dismissing does.
            Phone.Back();
            App.WaitFor(() => !Sounding && !(Phone.TopActivity is AlarmActivity), "the alarm screen closed");
            Assert.Equal(3, Volume);
            Assert.False(Notifications.ActiveNotifications.ContainsKey(id));
        }

        // A full alarm needs the partial level, a pre-alarm the full one; a reset never alarms, and
        // do-not-disturb without access leaves the volume alone.
        [Fact]
        public void OnlyACriticalStatusAtTheSavedLevelSoundsTheAlarm()
        {
            App.SignedOut();
            // The keys both levels are saved under, removed again in finally.
            var levels = new[] { AlarmLevelHelper.FireAlarmLevel, AlarmLevelHelper.BurglaryAlarmLevel };
            AlarmLevelHelper.SaveLevel(AlarmLevelHelper.FireAlarmLevel, (int)AlarmLevel.PartialAlarm);
            // Fire needs a partial level, which the pre-alarm below does not meet; burglary is
            // inactive, so its alarm does not sound.
            AlarmLevelHelper.SaveLevel(AlarmLevelHelper.BurglaryAlarmLevel, (int)AlarmLevel.Inactive);
            Phone.SetInterruptionFilter(InterruptionFilter.Priority);
            try
            {
                string ChannelOf(string status, string reset = "false") =>
                    Push(("site_id", "1"), ("address", KitchenSmoke), ("status", status), ("reset", reset)).Value.ChannelId;
                // A pre-alarm, a burglary alarm and a reset fire alarm all land on the default
                // channel.
                Assert.Equal(new[] { "default_x2_channel", "default_x2_channel", "default_x2_channel" },
                    new[] { ChannelOf("prealarm:fire"), ChannelOf("alarm:burglary"), ChannelOf("alarm:fire", "true") });
                Assert.False(Sounding);

                var volume = Volume;
                // A reset value other than "true" counts as no reset, and the push alarms even
                // without a site or an address.
                var (id, n) = Push(("status", "alarm:fire"), ("reset", "maybe"));
                Assert.Equal("alarm", n.ChannelId);
                App.WaitFor(() => Sounding, "the alarm sound");
                // Without policy access, the filter stays Priority and the volume is not raised.
                Assert.Equal((InterruptionFilter.Priority, volume), (Notifications.CurrentInterruptionFilter, Volume));
                Notifications.Dismiss(id);
                App.WaitFor(() => !Sounding, "the sound stopped");
            }
            finally
            {
                foreach (var level in levels)
                    Preferences.Remove(level, "group.com.bravalor.quadario");
                Phone.SetInterruptionFilter(InterruptionFilter.All);
            }
        }

        [Fact]
        public void ThePushTokenReachesTheCloudAtLogInOnANewTokenAndAfterDroppedMessages()
        {
            App.SignIn("anna", "anna1234");
            // The cloud keys the stored token by this device ID.
            var device = Preferences.Get("DeviceID", "");
            string Token() => FirebaseMessaging.Instance.GetToken().Result.ToString();
            string Stored()
            {
                // The cloud runs in this process; its store is read and written under the lock
                // object Store.Sync.
                lock (App.Store.Sync)
                    return App.Store.PushTokens.TryGetValue(device, out var t) && t.User == "anna" && t.Os == "1" ? t.Token : null;
            }
            Assert.Equal(Token(), Stored());

            var old = Token();
            // After renewal the app must send the new token without a new login, so the test waits
            // for it in the cloud.
            Phone.RenewPushToken().Wait();
            Assert.NotEqual(old, Token());
            App.WaitFor(() => Stored() == Token(), "the new token in the cloud");

            lock (App.Store.Sync)
                App.Store.PushTokens.Remove(device);
            // With the cloud's entry removed, the dropped-messages callback must make the app send
            // the token again.
            Phone.DropPushMessages().Wait();
            App.WaitFor(() => Stored() == Token(), "the token sent again");
        }

        // The user leaves the access screen unchanged and grants access later in the system
        // settings: the broadcast still reaches the alarm actions page.
        [Fact]
        public void DoNotDisturbAccessGrantedLaterInTheSystemSettingsReachesTheAlarmActions()
        {
            App.SignIn("anna", "anna1234");
            // Without access, the actions page asks for it.
            Phone.SetNotificationPolicyAccess(false);
            App.WaitForPage<Views.Site.SiteView>();
            App.TapToolbar("ShowActions");
            var page = App.WaitForPage<Views.Site.ActionListView>();
            var vm = Phone.Invoke(() => (ActionListViewModel)page.BindingContext);
            App.WaitFor(() => vm.RequireCriticalAuthorization, "the request for access");
            try
            {
                App.Tap("AuthorizeCommand");
                // The app's dialog sends the user to the system settings, whose screen is then
                // left with Back and no change.
                App.WaitForDialog(I18n.NotificationCriticalAuth).Answer(I18n.NotificationGoToSettingsCtriticalAuth);
                App.WaitForDialog("Do Not Disturb access").Answer("Back");
                App.WaitForPage<Views.Site.ActionListView>();
                Assert.True(Phone.Invoke(() => vm.RequireCriticalAuthorization));
                // Granting access outside the app must update the page's flag without any further
                // step from the user.
                Phone.SetNotificationPolicyAccess(true);
                App.WaitFor(() => !vm.RequireCriticalAuthorization, "access seen by the app");
            }
            finally
            {
                Phone.SetNotificationPolicyAccess(false);
            }
        }

        [Fact]
        public void TheAppsThemeSetsTheNightModeWhenChangedAndAtStart()
        {
            App.SignIn("anna", "anna1234");
            // Opens user settings through the app's own navigation rather than by tapping the
            // menu.
            App.Run(() => QuadaRio.App.Current.Context.Push(QuadaRio.App.Current.Context.UserSettings));
            App.WaitForPage<Views.Settings.User.UserSettingsView>();
            // Taps the Theme row, picks the option by its label, waits for the app to apply it,
            // and returns the night mode the head set.
            int Choose(QuadaRio.App.Theme theme, string label)
            {
                App.TapText(I18n.Theme);
                App.WaitForDialog(I18n.Theme).Answer(label);
                App.WaitFor(() => QuadaRio.App.Current.AppTheme == theme, label);
                return AppCompatDelegate.DefaultNightMode;
            }
            Assert.Equal((AppCompatDelegate.ModeNightYes, AppCompatDelegate.ModeNightNo),
                (Choose(QuadaRio.App.Theme.Dark, I18n.Theme_Dark), Choose(QuadaRio.App.Theme.Light, I18n.Theme_Light)));

            // Nothing chosen: the theme is unspecified and follows the system's.
            Preferences.Remove("theme");
            // The current App instance is kept so the restart can be told apart by a new
            // App.Current.
            var app = App.Quadario;
            CloseApp();
            Phone.Launch();
            App.WaitFor(() => QuadaRio.App.Current != app && Phone.TopActivity is MainActivity, "the app started again");
            App.WaitForPage<Views.Main.MainView>(); // signed in again with the stored password
            // With no stored theme, the head sets the follow-system night mode at start.
            Assert.Equal(AppCompatDelegate.ModeNightFollowSystem, AppCompatDelegate.DefaultNightMode);
        }

        [Fact]
        public void AnEntrysUnderlineFollowsItsTextColour()
        {
            App.SignedOut();
            App.Tap("ShowCreateAccount");
            var page = App.WaitForPage<Views.CreateAccountView>();
            var entry = Phone.Invoke(() => page.Descendants().OfType<Entry>().First());
            // The shown Entry is drawn by the head's custom renderer.
            var renderer = Assert.IsType<CustomEntryRenderer>(Screen.GetRenderer(entry));
            // The underline colour is the default colour of the native control's background tint
            // list.
            Android.Graphics.Color Tint() => Phone.Invoke(() => renderer.Control.BackgroundTintList.DefaultColor);
            try
            {
                Assert.Equal(Phone.Invoke(() => entry.TextColor.ToAndroid()), Tint());
                Phone.Invoke(() => QuadaRio.App.Current.AppTheme = QuadaRio.App.Theme.Dark);
                // With the dark theme, the underline becomes white.
                Assert.Equal(Android.Graphics.Color.ParseColor("#FFFFFF"), Tint());
            }
            finally
            {
                // The light theme and no stored theme are restored, and Back leaves the
                // create-account page for the next test.
                Phone.Invoke(() => QuadaRio.App.Current.AppTheme = QuadaRio.App.Theme.Light);
                Preferences.Remove("theme");
                Phone.Back();
            }
        }
    }
}
