// A site's alarm actions (who is told of which events) and the phone's alarm levels and critical
// notification access.
using System.Linq;
using Android.Host;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.SiteVM;
using QuadaRio.Views.Site;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace QuadaRio.Tests
{
    /// <summary>
    /// Each test drives the app through App and Phone and checks the cloud's records in App.Store
    /// under its Sync lock; tests that change a site's actions, or the phone's levels or access,
    /// put them back in finally.
    /// </summary>
    public class AlarmActionTests
    {
        // The signed-in user's current site, then its alarm actions from the site page's toolbar.
        // The user's last site is Storgatan 12, where they have one.
        static ActionListViewModel OpenActions(string user, string password)
        {
            App.Boot();
            // Written after Boot and before SignIn, so the preference is already in place when
            // sign-in opens a site.
            Preferences.Set("last_site_id", 1);
            App.SignIn(user, password);
            return ShowActions();
        }

        static ActionListViewModel ShowActions()
        {
            var view = App.WaitForPage<SiteView>();
            // Once the site has loaded, as a user would see it.
            App.WaitFor(() => view.BindingContext is SiteViewModel site && !site.Site.UpdateSemaphore.IsBusy && site.Actions.ActionViewModels != null, "the site loaded");
            App.TapToolbar("ShowActions");
            var page = App.WaitForPage<ActionListView>();
            // The binding context is read on the phone's UI thread through Phone.Invoke, like the
            // other view reads here.
            return Phone.Invoke(() => (ActionListViewModel)page.BindingContext);
        }

        static CloudServer.State.Site Site(int id)
        {
            // The store is read only under App.Store.Sync, as every access to it in these tests
            // is.
            lock (App.Store.Sync)
                return App.Store.FindSite(id);
        }

        // Picks from a CustomPicker (address, event) once its list has faded in.
        static void Choose(string picker, string item)
        {
            App.TapText(picker);
            App.WaitFor(() => App.Page is Views.Parts.CustomPickerPopupPage p && p.Opacity == 1, $"the list of {picker}");
            App.TapText(item);
            // Waiting for the popup to close keeps the next tap or toggle from landing on it.
            App.WaitFor(() => !Views.Parts.CustomPicker.IsShowingPopup, $"{item} picked");
        }

        // Taps the row of the list that shows the action (the last row adds one).
        static void TapRow(System.Func<AlarmActionViewModel, bool> which) => Phone.Invoke(() =>
        {
            // First throws when no such row is shown, which fails the test; only the row's first
            // gesture recognizer is tapped.
            var row = App.Page.Descendants().OfType<Grid>().First(g => g.GestureRecognizers.Any() && g.BindingContext is AlarmActionViewModel a && which(a));
            ((TapGestureRecognizer)row.GestureRecognizers[0]).SendTapped(row);
        });

        // The site's actions and receivers in the cloud, to be put back after a test.
        static System.Action Keep(int site)
        {
            lock (App.Store.Sync)
            {
                var s = Site(site);
                // Each record and its lists are copied, so the app's later edits to the store
                // don't reach the snapshot; the returned action swaps both lists back in one
                // assignment under the lock.
                var actions = s.Actions.Select(a => new CloudServer.State.ActionRecord { Id = a.Id, Owner = a.Owner, Address = a.Address, Triggers = a.Triggers.ToList(), Receivers = a.Receivers.ToList() }).ToList();
                var receivers = s.Receivers.Select(r => new CloudServer.State.ReceiverRecord { Id = r.Id, Owner = r.Owner, Sms = r.Sms.ToList(), Email = r.Email.ToList(), Users = r.Users.ToList() }).ToList();
                return () => { lock (App.Store.Sync) (s.Actions, s.Receivers) = (actions, receivers); };
            }
        }

        [Fact]
        public void ANewActionIsSavedOnLeavingAndDeletedWhenEmptiedOrAfterTheQuestion()
        {
            var list = OpenActions("anna", "anna1234");
            App.WaitFor(() => list.ActionViewModels?.Count == 3, "the two actions and the row to add one");
            // The third row is the placeholder that adds an action, so its title is empty.
            Assert.Equal(new[] { I18n.AddressesAll, "Basement water", "" }, Phone.Invoke(() => list.ActionViewModels.Select(a => a.Title).ToArray()));
            var putBack = Keep(1);
            // Site 1 starts with two actions, so anything after them is the one this test adds;
            // SingleOrDefault gives null until it is saved and throws if two were added.
            CloudServer.State.ActionRecord Added()
            {
                lock (App.Store.Sync)
                    return Site(1).Actions.Skip(2).SingleOrDefault();
            }
            try
            {
                TapRow(a => a.IsPlaceholder);
                App.WaitForPage<AlarmActionView>();
                Choose(I18n.AddressesAll, "Front door");
                Choose(I18n.Add, I18n.status_alarm_burglary);
                App.Toggle("PendingPushEnabled", true);
                App.Toggle("PendingSmsEnabled", true);
                // Leaving the editor with Back is what sends the new action to the cloud.
                Phone.Back();
                App.WaitFor(() => Added() != null, "the new action");
                var action = Added();
                lock (App.Store.Sync)
                {
                    var receiver = Site(1).Receivers.Single(r => r.Id == action.Receivers.Single());
                    // The push goes to anna as a user and the SMS to one number, while email stays
                    // empty because its toggle was never turned on.
                    Assert.Equal(("X2.LORA.70B3D5E75E00A103", "alarm:burglary", "anna", "+46701234567", 0),
                        (action.Address, action.Triggers.Single(), receiver.Users.Single(), receiver.Sms.Single(), receiver.Email.Count));
                }
                // Four rows: the two kept actions, the new one and the placeholder.
                App.WaitFor(() => list.ActionViewModels.Count == 4, "the new action listed");

                // Deleting asks first.
                TapRow(a => a.Title == "Front door");
                App.WaitForPage<AlarmActionView>();
                App.TapToolbar("Delete");
                // Cancel leaves the action in place, so the second Delete is the one that removes
                // it.
                App.WaitForDialog(I18n.ActionDelete).Answer(I18n.Cancel);
                App.TapToolbar("Delete");
                App.WaitForDialog(I18n.ActionDelete).Answer(I18n.Delete);
                App.WaitFor(() => Added() == null && list.ActionViewModels.Count == 3, "the action deleted");
                // After the deletion the editor closes and the list is shown again.
                App.WaitForPage<ActionListView>();

                // An action left without events and receivers is deleted without a question.
                TapRow(a => a.IsPlaceholder);
                // No address is chosen this time, so the action keeps the picker's first choice.
                Choose(I18n.Add, I18n.status_alarm_burglary);
                App.Toggle("PendingEmailEnabled", true);
                Phone.Back();
                App.WaitFor(() => list.ActionViewModels.Count == 4, "the second action listed");
                // Placeholder rows have no Action, so the null-conditional comparison is false for
                // them; an ID above 2 picks the action just added.
                TapRow(a => a.Action?.ID > 2);
                App.WaitForPage<AlarmActionView>();
                App.Tap("RemoveTrigger");
                App.Toggle("PendingEmailEnabled", false);
                Phone.Back();
                // Back returns to the list and, with no events or receivers left, no delete
                // question is asked.
                App.WaitFor(() => list.ActionViewModels.Count == 3, "the emptied action gone");
                lock (App.Store.Sync)
                    Assert.Equal((2, 3), (Site(1).Actions.Count, Site(1).Receivers.Count));
                // No IndicatorPage is left on screen after the silent delete.
                Assert.Null(App.Shown<Views.Parts.IndicatorPage>());
            }
            finally
            {
                // Runs even when an assertion fails, so later tests find site 1 as it was.
                putBack();
            }
        }

        [Fact]
        public void TheAlarmLevelsSetOnTheSlidersAreKeptAndReadBackAtTheNextStart()
        {
            var list = OpenActions("anna", "anna1234");
            (double, double, string, string) Shown(ActionListViewModel vm) => Phone.Invoke(() =>
            {
                var sliders = App.Page.Descendants().OfType<Controls.StepSlider>().ToList();
                // The first StepSlider is the fire level and the second the burglary level, each
                // with one Label showing the level's name.
                return (vm.FireAlarmLevel, vm.BurglaryAlarmLevel, sliders[0].Descendants().OfType<Label>().Single().Text, sliders[1].Descendants().OfType<Label>().Single().Text);
            });
            try
            {
                // The levels start at 2 (Full) for fire and 1 (Alarm) for burglary.
                Assert.Equal((2, 1, I18n.AlarmLevelFull, I18n.AlarmLevelAlarm), Shown(list));
                Phone.Invoke(() =>
                {
                    var sliders = App.Page.Descendants().OfType<Slider>().ToList();
                    // 0.8 on the fire slider and 0.2 on the burglary slider are expected to step
                    // to levels 1 and 0 in the next assertion.
                    sliders[0].Value = 0.8;
                    sliders[1].Value = 0.2;
                });
                Assert.Equal((1, 0, I18n.AlarmLevelAlarm, I18n.AlarmLevelNormal), Shown(list));
                // What the phone's pushes go by: a fire alarm sounds, a burglary is a plain notification.
                Assert.Equal((true, false), (AlarmLevelHelper.IsAlarmCritical("alarm:fire"), AlarmLevelHelper.IsAlarmCritical("alarm:burglary")));

                // The app is closed and started again; anna is still signed in.
                var app = App.Quadario;
                // FinishAffinity closes every activity of the app's task, so TopActivity becomes
                // null.
                Phone.Invoke(() => Phone.TopActivity.FinishAffinity());
                App.WaitFor(() => Phone.TopActivity == null, "the app closed");
                Phone.Launch();
                // A new App instance shows the app really started again rather than resuming.
                App.WaitFor(() => QuadaRio.App.Current != app, "the app started again");
                // ShowActions rather than OpenActions, since the user is still signed in; the
                // levels come back from preferences.
                Assert.Equal((1, 0, I18n.AlarmLevelAlarm, I18n.AlarmLevelNormal), Shown(ShowActions()));
            }
            finally
            {
                // Removing both keys from the shared group leaves later tests with the starting
                // levels.
                Preferences.Remove(AlarmLevelHelper.FireAlarmLevel, "group.com.bravalor.quadario");
                Preferences.Remove(AlarmLevelHelper.BurglaryAlarmLevel, "group.com.bravalor.quadario");
            }
        }

        [Fact]
        public void CriticalNotificationAccessIsAskedForUntilThePhoneGrantsIt()
        {
            App.Boot();
            // Access is taken away before the actions page opens, so the page starts by asking for
            // it.
            Phone.SetNotificationPolicyAccess(false);
            try
            {
                var list = OpenActions("anna", "anna1234");
                // Single throws unless exactly one button is bound to AuthorizeCommand; the
                // request counts as shown while that button's parent view is visible.
                bool Asking() => Phone.Invoke(() => App.Page.Descendants().OfType<Button>().Single(b => b.Command == list.AuthorizeCommand).ParentView.IsVisible);
                App.WaitFor(Asking, "the request for access");

                App.Tap("AuthorizeCommand");
                // Cancel only closes the question, so the request is still shown for the next tap.
                App.WaitForDialog(I18n.NotificationCriticalAuth).Answer(I18n.Cancel);
                App.Tap("AuthorizeCommand");
                App.WaitForDialog(I18n.NotificationCriticalAuth).Answer(I18n.NotificationGoToSettingsCtriticalAuth);
                App.WaitForDialog("Do Not Disturb access");
                // The settings screen opens as exactly one dialog of kind Settings.
                Assert.Single(Phone.OpenDialogs, d => d.Kind == "Settings");
                // Denying access in settings returns to the actions list with the request still
                // shown.
                App.WaitForDialog("Do Not Disturb access").Answer("Deny");
                App.WaitForPage<ActionListView>();
                Assert.True(Asking());

                App.Tap("AuthorizeCommand");
                App.WaitForDialog(I18n.NotificationCriticalAuth).Answer(I18n.NotificationGoToSettingsCtriticalAuth);
                // Allowing access is what removes the request from the page.
                App.WaitForDialog("Do Not Disturb access").Answer("Allow");
                App.WaitFor(() => !Asking(), "the request gone");
            }
            finally
            {
                // Access is denied again whatever the outcome, the state this test started in.
                Phone.SetNotificationPolicyAccess(false);
            }
        }

        [Fact]
        public void TheOverviewOfASiteWithoutActionsOpensTheEditorForANewOne()
        {
            App.Boot();
            // Kept before sign-in, while site 3 still has no actions.
            var putBack = Keep(3);
            try
            {
                App.SignIn("admin", "admin1234");
                var view = App.WaitForPage<SiteView>();
                // The overview reports a missing alarm notification only while site 3 has no
                // action for it.
                App.WaitFor(() => view.BindingContext is SiteViewModel s && s.Site.ID == 3 && s.Overview.ShowAlarmNotificationError, "the missing notification shown");
                // The overview is taken now, because after the editor opens App.Page is no longer
                // the site view.
                var overview = Phone.Invoke(() => ((SiteViewModel)view.BindingContext).Overview);
                App.Tap("SetAlarmNotification");
                App.WaitForPage<AlarmActionView>();
                // No address is chosen, so the action should cover every address of the site.
                Choose(I18n.Add, I18n.status_alarm_burglary);
                App.Toggle("PendingPushEnabled", true);
                Phone.Back();
                App.WaitFor(() => !overview.ShowAlarmNotificationError, "the notification set");
                lock (App.Store.Sync)
                {
                    var action = Site(3).Actions.Single();
                    // "*" is how the cloud stores an action for all addresses, and the push goes
                    // to admin, the user who set it.
                    Assert.Equal(("*", "alarm:burglary", "admin"), (action.Address, action.Triggers.Single(), Site(3).Receivers.Single(r => r.Id == action.Receivers.Single()).Users.Single()));
                }
            }
            finally
            {
                // Site 3 gets back its empty lists of actions and receivers.
                putBack();
            }
        }
    }
}
