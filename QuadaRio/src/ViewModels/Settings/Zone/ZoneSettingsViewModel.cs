/*
 * Backs the zone settings page. It builds display text from the zone and its site, and turns each
 * edited setting into a named configuration change on the zone's address. The three
 * alarm-receiving-centre commands are given one shared AsyncCommandSemaphore. The
 * fire-verification toggles first go through Verify2FVChange, which refuses to switch off the last
 * verification when the zone's centre requires one. It also creates the child view models for
 * detector selection and the output list from the same zone and site, and disposes them in its own
 * Dispose.
 */
using System;
using System.Linq;
using Xamarin.Essentials;
using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Settings;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views;
using QuadaRio.Views.Parts;

namespace QuadaRio.ViewModels.Settings.Zone
{
    using App = Xamarin.Forms.Application;

    [AssociatedView(typeof(Views.Settings.ZoneSettingsView))]
    public class ZoneSettingsViewModel : BaseViewModel<Model.Zone>
    {
        public Model.Zone Zone => Model;
        public Model.Site Site { get; }

        /// <summary>
        /// While the site's UpdateAddresses command is running, a fetching message replaces the
        /// detector count.
        /// </summary>
        public string DetectorCountText =>
            !Site.UpdateAddresses.IsExecuting
                ? $"{I18n.Count}: {Zone.Addresses.Count}"
                : I18n.AddressesFetching;

        /// <summary>
        /// With zero or one output the zone's own text is used; with more it shows "Count: N".
        /// </summary>
        public string OutputsCountText => Zone.OutputCount <= 1
            ? Zone.OutputsCountText
            : $"{I18n.Count}: {Zone.OutputCount}";

        /// <summary>
        /// Shows the name of the centre whose ID matches the zone's ArcID, or None when no centre
        /// matches.
        /// </summary>
        public string ArcName => Ctx.User.AlarmCentrals.FirstOrDefault(info => info.ID == Zone.ArcID)?.Name
                                 ?? I18n.None;

        public AsyncCommand SetArcReceiver { get; }
        public AsyncCommand SetArcUsername { get; }
        public AsyncCommand SetArcPassword { get; }
        public AsyncCommand DeleteZone { get; }

        /// <summary>
        /// None is always the first option, followed by the user's centre names. DoSetArcReceiver
        /// maps the chosen text back by name.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> ArcReceiverOptions => new[] {I18n.None}.Concat(Ctx.User
            .AlarmCentrals
            .Select(info => info.Name));

        public AsyncCommandSemaphore ArcSemaphore { get; } = new AsyncCommandSemaphore();

        public ZoneDetectorSelectionViewModel DetectorSelectionViewModel { get; }
        public ZoneListOutputsViewModel ListOutputsViewModel { get; }

        public ZoneSettingsViewModel(Context ctx, Model.Zone model) : base(ctx, model)
        {
            // The site comes from the zone's address and is used for the counts, for deletion and
            // by both child view models.
            Site = Zone.Address.Site;

            SetArcReceiver = new AsyncCommand(DoSetArcReceiver, null, ArcSemaphore);
            SetArcUsername = new AsyncCommand(DoSetArcUsername, null, ArcSemaphore);
            SetArcPassword = new AsyncCommand(DoSetArcPassword, null, ArcSemaphore);
            DeleteZone = new AsyncCommand(DoDeleteZone);

            DetectorSelectionViewModel = new ZoneDetectorSelectionViewModel(Ctx, Zone, Site);
            ListOutputsViewModel = new ZoneListOutputsViewModel(Ctx, Zone, Site);
        }

        public System.Threading.Tasks.Task SetName(object sender, string value)
            => Zone.Address.ChangeConfig("name", value, false);

        public System.Threading.Tasks.Task SetArmDelay(object sender, string value)
            => Zone.Address.ChangeConfig("zone_config_arm_delay_time", value, false);

        public System.Threading.Tasks.Task SetAlarmDelay(object sender, string value)
            => Zone.Address.ChangeConfig("zone_config_alarm_delay_time", value, false);

        public System.Threading.Tasks.Task SetEnableDelay(object sender, bool value)
            => Zone.Address.ChangeConfig("zone_config_alarm_output_delayed", value, false);

        public System.Threading.Tasks.Task SetEnableRdAck(object sender, bool value)
            => Zone.Address.ChangeConfig("zone_config_rd_ack", value, false);

        public System.Threading.Tasks.Task SetEnableAutoRestore(object sender, bool value)
            => Zone.Address.ChangeConfig("zone_config_auto_restore", value, false);

        private System.Threading.Tasks.Task DoSetArcReceiver(object option_text)
        {
            // The lookup is by display name, so with duplicate names the first match wins.
            var selected = Ctx.User.AlarmCentrals.FirstOrDefault(info => info.Name == (string)option_text);
            if (selected == null)
            {
                // When no centre matches, as with the None option, the centre is set to "0" and
                // the credentials are blanked.
                return Zone.Address.ChangeConfigs(new System.Collections.Generic.Dictionary<string, string>
                {
                    {"zone_config_arc_name", "0"},
                    {"zone_config_arc_username", ""},
                    {"zone_config_arc_password", ""},
                }, false);
            }

            // A centre that requires fire verification is refused unless the zone has temperature
            // or two-alarm verification on. Only an alert is shown and nothing is sent.
            if (selected.Require2FV && !Zone.TempVerification && !Zone.TwoAlarmVerification)
            {
                return App.Current.MainPage.DisplayAlert(I18n.FireVerification, I18n.AlarmCenterNeed2FV,
                    I18n.OK);
            }

            // Choosing a centre stores its ID and clears the stored credentials each time.
            return Zone.Address.ChangeConfigs(new System.Collections.Generic.Dictionary<string, string>
            {
                {"zone_config_arc_name", $"{selected.ID}"},
                {"zone_config_arc_username", ""},
                {"zone_config_arc_password", ""},
            }, false);
        }

        private System.Threading.Tasks.Task DoSetArcUsername(object value)
            => Zone.Address.ChangeConfig("zone_config_arc_username", value, false);

        private System.Threading.Tasks.Task DoSetArcPassword(object value)
            => Zone.Address.ChangeConfig("zone_config_arc_password", value, false);

        public System.Threading.Tasks.Task SetArcAreaID(object sender, string value)
            => Zone.Address.ChangeConfig("zone_config_arc_area", value, false);

        public System.Threading.Tasks.Task SetTempVerification(object sender, bool value)
        {
            // A null result from Verify2FVChange means the change is allowed, so ?? goes on to
            // send it.
            return Verify2FVChange(sender, Zone.TempVerification, Zone.TwoAlarmVerification, value)
                   ?? Zone.Address.ChangeConfig("zone_config_fire_temp_verification", value, false);
        }

        public System.Threading.Tasks.Task SetTwoAlarmVerification(object sender, bool value)
        {
            return Verify2FVChange(sender, Zone.TwoAlarmVerification, Zone.TempVerification, value)
                   ?? Zone.Address.ChangeConfig("zone_config_two_alarm_verification", value, false);
        }

        private System.Threading.Tasks.Task Verify2FVChange(object sender, bool currentVal, bool otherVal, bool newVal)
        {
            // This blocks only switching one verification off while the other is already off.
            // Example: temp on, two-alarm off, new value off leads to the check; temp on,
            // two-alarm on is allowed.
            if (currentVal && !newVal && !otherVal)
            {
                var selected = Ctx.User.AlarmCentrals.FirstOrDefault(info => info.ID == Zone.ArcID);
                if (selected?.Require2FV == true)
                {
                    if (sender is SettingBlock block)
                    {
                        // No config is sent, so the switch is flipped back to undo the user's
                        // toggle in the UI.
                        block.IsChecked = !block.IsChecked;
                    }

                    return App.Current.MainPage.DisplayAlert(I18n.FireVerification, I18n.AlarmCenterDisable2FV,
                        I18n.OK);
                }
            }

            // Null signals to the callers that no block applies.
            return null;
        }

        public System.Threading.Tasks.Task SetDashboardVisible(object sender, bool value)
            => Zone.Address.ChangeConfig("zone_config_dashboard_visible", value, false);

        public System.Threading.Tasks.Task SetDisableOnAck(object sender, bool value)
            => Zone.Address.ChangeConfig("zone_config_disable_on_ack", value, false);

        private async System.Threading.Tasks.Task DoDeleteZone()
        {
            var confirmMessage = string.Format(I18n.ZoneDeletePrompt, Zone.Name, Site.Name);
            var deleteConfirmed = await App.Current.MainPage.DisplayAlert(I18n.ZoneDelete, confirmMessage,
                I18n.Delete, I18n.Cancel);

            if (!deleteConfirmed)
            {
                return;
            }

            // The same message is shown twice, and both dialogs must be accepted before anything
            // is deleted.
            deleteConfirmed = await App.Current.MainPage.DisplayAlert(I18n.ZoneDeleteConfirm, confirmMessage,
                I18n.Delete, I18n.Cancel);

            if (!deleteConfirmed)
            {
                return;
            }

            var indicatorPage = await IndicatorPage.Show();
            // The code waits for the deletion or the dismissal of the indicator, whichever comes
            // first, and only then dismisses the indicator and pops the page.
            await System.Threading.Tasks.Task.WhenAny(
                indicatorPage.WaitDismissal(),
                Site.DeleteZone(Zone)
            );
            await indicatorPage.Dismiss();

            await Ctx.Pop(true);
        }

        public override void Dispose()
        {
            // The child view models are disposed before the base class.
            DetectorSelectionViewModel.Dispose();
            ListOutputsViewModel.Dispose();
            base.Dispose();
        }
    }
}
