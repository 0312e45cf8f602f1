/*
 * Backs a site's list of alarm actions. It builds one AlarmActionViewModel per action plus a
 * trailing placeholder item, and rebuilds that list whenever the site signals a change. Fire and
 * burglary alarm levels are loaded from and saved to AlarmLevelHelper. A flag tracks whether the
 * platform's critical-notification permission is still missing, so the view can offer
 * AuthorizeCommand. The static level label lists are rebuilt from I18n on each language change,
 * because their strings are read only when a list is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Services;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Site;

namespace QuadaRio.ViewModels.SiteVM
{
    [AssociatedView(typeof(ActionListView))]
    public class ActionListViewModel : BaseViewModel<Site>
    {
        public Site Site => Model;

        public IReadOnlyList<AlarmActionViewModel> ActionViewModels { get; private set; }

        public string PlaceholderText => Site.Actions.Count == 0 ? I18n.ActionAddAlarmSettingHelp : I18n.ActionAddNew;
        public bool NoAlarms => Site.Actions.Count == 0;

        public bool RequireCriticalAuthorization { get; private set; }
        public AsyncCommand AuthorizeCommand { get; }

        private double _fireAlarmLevel;
        public double FireAlarmLevel
        {
            get => _fireAlarmLevel;
            set
            {
                _fireAlarmLevel = value;
                // The level is saved truncated to int while the property keeps the raw double: a
                // value of 1.7 is saved as 1 but reads back here as 1.7 until the next load.
                AlarmLevelHelper.SaveLevel(AlarmLevelHelper.FireAlarmLevel, (int)value);
                OnPropertyChanged(nameof(FireAlarmLevel));
            }
        }

        private double _burglaryAlarmLevel;
        public double BurglaryAlarmLevel
        {
            get => _burglaryAlarmLevel;
            set
            {
                _burglaryAlarmLevel = value;
                AlarmLevelHelper.SaveLevel(AlarmLevelHelper.BurglaryAlarmLevel, (int)value);
                OnPropertyChanged(nameof(BurglaryAlarmLevel));
            }
        }

        public static int BurglaryAlarmLevelMax => 1;

        public ActionListViewModel(Context ctx, Site site) : base(ctx, site)
        {
            DisposeOnNavigation = false;
            // Assigning through the setters writes the loaded value straight back with SaveLevel;
            // the second argument is the default used when nothing has been saved.
            FireAlarmLevel = (int)AlarmLevelHelper.GetSavedLevel(AlarmLevelHelper.FireAlarmLevel, AlarmLevel.FullAlarm);
            BurglaryAlarmLevel = (int)AlarmLevelHelper.GetSavedLevel(AlarmLevelHelper.BurglaryAlarmLevel, AlarmLevel.PartialAlarm);

            // With no authorization service registered, the ?. skips the check and
            // RequireCriticalAuthorization stays false. The continuation runs off the UI thread,
            // so the property update is marshalled back to the main thread.
            DependencyService.Get<INotificationAuthorizationService>()?.IsCriticalAuthorizedAsync().ContinueWith(authorized =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    RequireCriticalAuthorization = !authorized.Result;
                    OnPropertyChanged(nameof(RequireCriticalAuthorization));
                });
            });
            AuthorizeCommand = new AsyncCommand(DoCriticalAuthorize);
            // Removed again in Dispose; while subscribed, the shared localization manager keeps
            // this instance reachable.
            LocalizationResourceManager.Current.PropertyChanged += LanguageChanged;
            UpdateLists();

        }

        private async Task DoCriticalAuthorize()
        {
            // Settings are requested only if the user accepts the dialog; the message text differs
            // between Android and other platforms.
            bool result = await App.Current.MainPage.DisplayAlert(
                I18n.NotificationCriticalAuth,
                Device.RuntimePlatform == Device.Android ? I18n.NotificationAndroidCriticalAuth : I18n.NotificationIOSCriticalAuth, 
                I18n.NotificationGoToSettingsCtriticalAuth, 
                I18n.Cancel);
            if (result)
            {
                var authorizationService = DependencyService.Get<INotificationAuthorizationService>();
                authorizationService?.RequestCriticalAuthorization(() =>
                {
                    // The callback first clears itself from the service, then re-queries the
                    // permission and updates the flag on the main thread, as the constructor does.
                    authorizationService.ClearCallback();
                    authorizationService.IsCriticalAuthorizedAsync().ContinueWith(authorized =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            RequireCriticalAuthorization = !authorized.Result;
                            OnPropertyChanged(nameof(RequireCriticalAuthorization));
                        });
                    });
                });
            }
        }

        public async override Task AfterNavigationAsync()
        {
            // Starts the site's refresh without awaiting it; awaiting the completed task only
            // satisfies the async signature.
            Site.UpdateActionsAndReceivers.Execute();
            await Task.CompletedTask;
        }

        public override void OnChangeSignaled(object source, string[] changes)
        {
            // Old item view models are disposed before being replaced. A site with two actions
            // yields three items: two editors and a final placeholder built with a null action.
            ActionViewModels?.DisposeItems();
            var newViewModels = Site.Actions.Select(action => new AlarmActionViewModel(this, action)).ToList();
            newViewModels.Add(new AlarmActionViewModel(this, null));
            ActionViewModels = newViewModels;
            // A null property name signals that every property changed, so PlaceholderText and
            // NoAlarms refresh too.
            OnPropertyChanged(null);
        }

        private void LanguageChanged(object _, System.ComponentModel.PropertyChangedEventArgs __) => UpdateLists();

        public override void Dispose()
        {
            LocalizationResourceManager.Current.PropertyChanged -= LanguageChanged;
            ActionViewModels?.DisposeItems();
            base.Dispose();
        }

        public static IEnumerable<string> AlarmLevelLabels { get; private set; } = new List<string>
        {
            I18n.AlarmLevelNormal,
            I18n.AlarmLevelAlarm,
            I18n.AlarmLevelFull
        };

        public static IEnumerable<string> BurglaryAlarmLevelLabels { get; private set; } = new List<string>
        {
            I18n.AlarmLevelNormal,
            I18n.AlarmLevelAlarm
        };

        /// <summary>
        /// Runs from the constructor and on each language change; the lists are replaced rather
        /// than edited, so the next read returns strings in the current language.
        /// </summary>
        internal static void UpdateLists()
        {
            AlarmLevelLabels = new List<string>
            {
                I18n.AlarmLevelNormal,
                I18n.AlarmLevelAlarm,
                I18n.AlarmLevelFull
            };

            BurglaryAlarmLevelLabels = new List<string>
            {
                I18n.AlarmLevelNormal,
                I18n.AlarmLevelAlarm
            };
        }
    }
}
