using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Settings.Zone;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings
{
    /// <summary>
    /// Zone settings view.
    /// </summary>
    public partial class ZoneSettingsView : X2ContentPage
    {
        /// <summary>
        /// Set area id when it changes.
        /// </summary>
        /// <param name="viewModel">View model</param>
        /// <param name="areaId">Area identifier</param>
        private static void SetAreaId(ZoneSettingsViewModel viewModel, string areaId)
        {
            // Does nothing when the view model is null or its Zone is not a Zone instance, so a
            // binding that fires before the page's data is set is ignored.
            if (viewModel != null && viewModel.Zone is Zone zone)
            {
                zone.ArcAreaID = areaId;
            }
        }

        /// <summary>
        /// Get relevant property which if it updates, should trigger an update of this converter.
        /// </summary>
        /// <param name="zoneSettingsViewModel">Zone settings view model</param>
        /// <returns>Trigger</returns>
        private static object AreaIdListTrigger(ZoneSettingsViewModel zoneSettingsViewModel)
        {
            // The view model itself is the trigger, so any change of the page's data re-evaluates
            // the dependent list.
            return zoneSettingsViewModel;
        }

        /// <summary>
        /// Get the current zone.
        /// </summary>
        /// <param name="zoneSettingsViewModel">Zone settings view model</param>
        /// <returns>Zone</returns>
        private static object AreaIdList(ZoneSettingsViewModel zoneSettingsViewModel)
        {
            // Unlike the other helpers this has no null check; a null view model throws here.
            return zoneSettingsViewModel.Zone;
        }

        /// <summary>
        /// Get the delete command and whether the delete button should be shown.
        /// </summary>
        /// <param name="zoneSettingsViewModel">View model</param>
        /// <returns>Command and visibility</returns>
        private static (AsyncCommand, bool) X2Button(ZoneSettingsViewModel zoneSettingsViewModel)
        {
            if (zoneSettingsViewModel != null)
            {
                return (zoneSettingsViewModel.DeleteZone, true);
            }

            // With no view model this returns (null, false), so the delete button is hidden and
            // has no command.
            return default;
        }

        /// <summary>
        /// Sets up binding triggers.
        /// </summary>
        /// <param name="zoneSettingsViewModel">View model</param>
        /// <returns>Trigger</returns>
        private static object DeviceTypeTrigger(ZoneSettingsViewModel zoneSettingsViewModel)
        {
            // Returns the view model so a change of the page's data refreshes the device type
            // binding.
            return zoneSettingsViewModel;
        }
    }
}
