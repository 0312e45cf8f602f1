/*
 * Wraps one platform permission together with its localized title and explanation, and runs a
 * check-then-request flow for it. CheckAndRequestPermissionAsync creates a fresh permission object
 * and returns early when access is granted. iOS users who already denied are pointed to Settings
 * by an alert. Otherwise a rationale is shown when the platform asks for one, and then access is
 * requested. The static fields are the ready-made instances that callers use.
 */
using System;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Essentials;
using static Xamarin.Essentials.Permissions;
using Xamarin.Forms;
using QuadaRio.Resources;

namespace QuadaRio.Utils
{
    public class Permission
    {
        readonly Type permissionType;
        readonly LocalizedString permissionTitle;
        readonly LocalizedString permissionMessage;

        /// <summary>
        /// The lambdas become LocalizedString values, so the text is read through I18n each time
        /// Localized is used rather than being fixed when the field is created.
        /// </summary>
        Permission(Type permissionType, Func<string> permissionTitle, Func<string> permissionMessage)
        {
            this.permissionType = permissionType;
            this.permissionTitle = permissionTitle;
            this.permissionMessage = permissionMessage;
        }

        BasePermission GetPermission()
        {
            // permissionType must derive from BasePermission and have a parameterless constructor,
            // or the creation or the cast throws.
            return (BasePermission) Activator.CreateInstance(permissionType);
        }

        public async Task<PermissionStatus> CheckAndRequestPermissionAsync(bool required = true)
        {
            BasePermission permission = GetPermission();
            PermissionStatus status = await permission.CheckStatusAsync();

            if (status == PermissionStatus.Granted)
                return status;

            // on iOS you cannot ask for permission a second time, so we redirect people to the settings if that is the case.
            if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // required only controls this alert. On iOS, Denied is returned either way, and no
                // new request is made.
                if (required)
                {
                    await Application.Current.MainPage.DisplayAlert(permissionTitle.Localized,
                        I18n.PermissionSettingsIOS, I18n.OK);
                }

                return status;
            }

            if (permission.ShouldShowRationale())
            {
                await Application.Current.MainPage.DisplayAlert(permissionTitle.Localized, permissionMessage.Localized,
                    I18n.OK);
            }

            status = await permission.RequestAsync();

            return status;
        }

        public static Permission Camera = new Permission(
            typeof(Permissions.Camera),
            () => I18n.NeedsCameraPermissionTitle,
            () => I18n.NeedsCameraPermissionMessage);

        public static Permission Location = new Permission(
            typeof(LocationWhenInUse),
            () => I18n.NeedsLocationPermissionTitle,
            () => I18n.NeedsLocationPermissionMessage);

        /// <summary>
        /// Uses the same permission type as Location; only the explanation text differs.
        /// </summary>
        public static Permission LocationWifi = new Permission(
            typeof(LocationWhenInUse),
            () => I18n.NeedsLocationPermissionTitle,
            () => I18n.NeedsWifiLocationPermissionMessage);

        /// <summary>
        /// Reuses the location title and the Wi-Fi message with the NetworkState permission.
        /// </summary>
        public static Permission NetworkChange = new Permission(
            typeof(NetworkState),
            () => I18n.NeedsLocationPermissionTitle,
            () => I18n.NeedsWifiLocationPermissionMessage);
    }
}
