/*
 * Backs the settings page of one site: it exposes the site's fields and derived texts for binding
 * and wraps join, leave, delete, CSV import and coordinate picking in commands. Field edits from
 * the view go to the site's Change methods, and a changed address or city triggers geocoding of
 * new coordinates. When a site is given, six child view models are created for it; with a null
 * site they stay null. After navigation the site's data is reloaded. Change signals from the
 * current user re-check join and leave and refresh every binding. Dispose frees the children and
 * unsubscribes, disposing the site only while disposal on navigation is on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using QuadaRio.API;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Scanning;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.ViewModels.Settings.Zone;

namespace QuadaRio.ViewModels.Settings.Site
{
    [AssociatedView(typeof(Views.Settings.Site.SiteSettingsView))]
    public class SiteSettingsViewModel : BaseViewModel<Model.Site>
    {
        public Model.Site Site => Model;

        public AddressListViewModel AddressListViewModel { get; }
        public SiteCodeViewModel SiteCodeViewModel { get; }
        public UserListViewModel UserListViewModel { get; }
        public ScanViewModel ScanViewModel { get; }
        public SiteStructureViewModel StructureViewModel { get; }
        public ZoneListViewModel ZoneListViewModel { get; }

        public AsyncCommand LoadInfo { get; }
        public AsyncCommand JoinSite { get; }
        public AsyncCommand LeaveSite { get; }
        public AsyncCommand DeleteSite { get; }
        public AsyncCommand ImportCsv { get; }
        public AsyncCommand SelectCoordinates { get; }

        /// <summary>
        /// With no site the label falls back to the "none" text and Enabled is false.
        /// </summary>
        public string Label => Site?.Name ?? I18n.None;
        public bool Enabled => Site != null;

        /// <summary>
        /// Join needs a logged-in user who hasn't joined; CanLeaveSite is its opposite for a
        /// present user, and both are false without one.
        /// </summary>
        public bool CanJoinSite
        {
            get
            {
                var user = Ctx.User;
                if (user == null)
                    return false;

                return !user.UserSites.Contains(Site);
            }
        }

        public bool CanLeaveSite
        {
            get
            {
                var user = Ctx.User;
                if (user == null)
                    return false;

                return user.UserSites.Contains(Site);
            }
        }

        /// <summary>
        /// False when no user is logged in.
        /// </summary>
        public bool CanChangeCoordinates =>
            Ctx.User?.HasRight(API.Right.TECH_STAFF) ?? false;

        public string DefaultGuestAccessDescription =>
            App.TranslateCode(Site.DefaultGuestAccess.ToString(), null);

        /// <summary>
        /// Display names follow enum declaration order and fall back to the raw name when
        /// untranslated; SetDefaultGuestAccess maps a chosen name back through the same
        /// translation.
        /// </summary>
        public string[] DefaultGuestAccessOptions =>
            Enum.GetNames(typeof(GuestAccess))
                .Select(name => App.TranslateCode(name, name))
                .ToArray();

        /// <summary>
        /// Deletion is allowed only once the site has no addresses; otherwise DeleteSiteText
        /// explains the requirement instead.
        /// </summary>
        public bool CanDeleteSite => Site.Addresses.Count == 0;

        public string DeleteSiteText
        {
            get
            {
                if (!CanDeleteSite)
                    return I18n.SiteDeleteRequirement;

                return $"{I18n.SiteDelete} {Site.Name}";
            }
        }

        public LocalizedString ZoneCountText { get; }
        public LocalizedString DrawingCountText { get; }

        public SiteSettingsViewModel(Context ctx, Model.Site site)
            : base(ctx, site)
        {
            // Subscribing to the current user routes user changes, such as joining or leaving, to
            // OnChangeSignaled; Dispose undoes this.
            Utils.ChangeSignalService.Subscribe(Ctx.User, this);

            if (site != null)
            {
                AddressListViewModel = new AddressListViewModel(ctx, site);
                SiteCodeViewModel = new SiteCodeViewModel(ctx, site);
                UserListViewModel = new UserListViewModel(ctx, site);
                ScanViewModel = new ScanViewModel(ctx, site);
                StructureViewModel = new SiteStructureViewModel(ctx, site);
                ZoneListViewModel = new ZoneListViewModel(ctx, site);
            }

            LoadInfo = new AsyncCommand(DoLoadInfo);
            // These can-execute checks are re-queried in OnChangeSignaled.
            JoinSite = new AsyncCommand(DoJoinSite, () => CanJoinSite);
            LeaveSite = new AsyncCommand(DoLeaveSite, () => CanLeaveSite);
            DeleteSite = new AsyncCommand(DoDeleteSite);
            ImportCsv = new AsyncCommand(DoImportCsv);
            SelectCoordinates = new AsyncCommand(DoSelectCoordinates);

            // Both texts are computed on each read, so they follow the current zone and drawing
            // counts.
            ZoneCountText = new LocalizedString(() =>
                $"{I18n.Count}: {Site.Zones.Count}");
            DrawingCountText = new LocalizedString(() =>
                $"{I18n.Count}: {Site.Drawings.Count}");
        }

        public override Task AfterNavigationAsync()
        {
            // Neither the base task nor the load is awaited, so navigation finishes at once while
            // data loads in the background.
            base.AfterNavigationAsync();
            LoadInfo.Execute();
            return Task.CompletedTask;
        }

        public override void OnChangeSignaled(object source, string[] changes)
        {
            JoinSite.ChangeCanExecute();
            LeaveSite.ChangeCanExecute();
            OnPropertyChanged(null);
        }

        private async Task DoLoadInfo()
        {
            // Nothing to load without a site.
            if (Site == null)
                return;

            // Each update is awaited before the next starts; the site is updated first and again
            // at the end with an argument of true.
            await Site.UpdateSite.ExecuteAsync();
            await Site.UpdateUsers.ExecuteAsync();
            await Site.UpdateAddresses.ExecuteAsync();
            await Site.UpdateSite.ExecuteAsync(true);
        }

        private async Task DoJoinSite()
        {
            // Cancelling the confirmation leaves everything unchanged.
            var done = await App.Current.MainPage.DisplayAlert(I18n.SiteJoin,
                $"{I18n.SiteJoin} \"{Site.Name}\"",
                I18n.OK, I18n.Cancel);
            if (!done)
                return;

            try
            {
                // The finally block refreshes the user's sites and the site's users even if adding
                // fails; both refreshes are started without awaiting, and any exception still
                // propagates.
                await Ctx.User.AddUserToSite(Site);
            }
            finally
            {
                Ctx.User.UpdateUserSites.Execute();
                Site.UpdateUsers.Execute();
            }
        }

        private async Task DoLeaveSite()
        {
            var done = await App.Current.MainPage.DisplayAlert(I18n.SiteLeave,
                $"{I18n.SiteLeave} \"{Site.Name}\"",
                I18n.OK, I18n.Cancel);
            if (!done)
                return;

            try
            {
                await Ctx.User.RemoveUserFromSite(Site);
            }
            finally
            {
                Ctx.User.UpdateUserSites.Execute();
                Site.UpdateUsers.Execute();
            }
        }

        private async Task DoDeleteSite()
        {
            // Repeated here because this command has no can-execute check.
            if (!CanDeleteSite)
                return;

            var done = await App.Current.MainPage.DisplayAlert(I18n.SiteDelete,
                $"{I18n.SiteDelete} \"{Site.Name}\"",
                I18n.SiteDelete, I18n.Cancel);
            if (!done)
                return;

            // Both lists are refreshed so the deleted site drops out of the site list before this
            // page is popped; one after the other, as the user's updates turn away one started
            // while another runs.
            await Site.Delete();
            await Ctx.User.UpdateUserSites.ExecuteAsync();
            await Ctx.User.UpdateCustomerSites.ExecuteAsync();

            await Ctx.Pop(true);
        }

        private async Task DoImportCsv()
        {
            try
            {
                // Only on UWP is the picker limited to .csv files; other platforms pass null file
                // types.
                var result = await FilePicker.PickAsync(new PickOptions()
                {
                    PickerTitle = I18n.CSVImport,
                    FileTypes = DeviceInfo.Platform == DevicePlatform.UWP
                        ? new FilePickerFileType(new Dictionary
                        <DevicePlatform, IEnumerable<string>>()
                    {
                        {DevicePlatform.UWP, new[] {".csv"}}
                    })
                        : null
                });
                if (result != null)
                {
                    await Ctx.Push(new AddressImportViewModel(Ctx, Site, result),
                        false);
                }
            }
            catch (Exception e)
            {
                // Any failure while picking or pushing is logged under the AddressImport category
                // and not rethrown.
                X2Log.TrackError(e,
                    new Dictionary<string, string>()
                        {
                            {"Category", "AddressImport"}
                        }
                );
            }
        }

        private async Task DoSelectCoordinates()
        {
            await Ctx.Push(new SelectCoordinatesViewModel(Ctx, Site), false);
        }

        public Task SetName(object sender, string value)
        {
            return Site.ChangeName(value);
        }

        public Task SetDescription(object sender, string value)
        {
            return Site.ChangeDescription(value);
        }

        public Task SetLocation(object sender, string value)
        {
            return Site.ChangeLocation(value);
        }

        public Task SetAddress(object sender, string value)
        {
            // ContinueWith without options runs the geocoding after the address change ends,
            // whether it succeeded or failed.
            return Site.ChangeAddress(value)
                .ContinueWith(_ => OnAddressCityChange());
        }

        public Task SetCity(object sender, string value)
        {
            return Site.ChangeCity(value)
                .ContinueWith(_ => OnAddressCityChange());
        }

        private async Task OnAddressCityChange()
        {
            // Geocodes only when both fields are set, querying "address, city", e.g. "Main St 1,
            // Springfield"; the first hit's coordinates are applied on the main thread, and no
            // hits leave them unchanged.
            if (!string.IsNullOrEmpty(Site.Address)
                && !string.IsNullOrEmpty(Site.City))
            {
                var searchResults = await
                    Geocoding.GetLocationsAsync(
                        Site.Address + ", " + Site.City);
                if (searchResults.Any())
                {
                    var location = searchResults.First();
                    await MainThread.InvokeOnMainThreadAsync(
                        () => Site.ChangeCoordinates(
                            new Position(location.Latitude, location.Longitude))
                    );
                }
            }
        }

        public Task SetTempSetPoint(object sender, string value)
        {
            // A comma is read as the decimal point, so "21,5" becomes 21.5; text that doesn't
            // parse, like "" or "abc", sends null.
            return Site.ChangeTempSetPoint(
                float.TryParse(value.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var res)
                    ? res
                    : (float?) null);
        }

        public async Task SetDefaultGuestAccess(object sender, string value)
        {
            // Finds the value whose translated name equals the chosen text; with no match,
            // FirstOrDefault yields the enum's default value.
            var guestAccess = Enum.GetValues(typeof(GuestAccess))
                .Cast<GuestAccess>().FirstOrDefault(enum_value =>
                    App.TranslateCode(enum_value.ToString(), enum_value.ToString())
                    == value);
            await Site.ChangeGuestAccess(guestAccess);
        }

        public async Task SetAllowGuestSMS(object sender, bool value)
        {
            await Site.ChangeAllowGuestSMS(value);
        }

        /// <summary>
        /// SiteListViewModel calls this on its active-site settings model, so disposing that model
        /// leaves the shared active site alone.
        /// </summary>
        public void DoNotDisposeOnNavigation()
        {
            DisposeOnNavigation = false;
        }

        public override void Dispose()
        {
            // The site is disposed only while disposal on navigation is on; the child models are
            // disposed either way.
            if (DisposeOnNavigation)
            {
                Site?.Dispose();
            }

            AddressListViewModel?.Dispose();
            SiteCodeViewModel?.Dispose();
            UserListViewModel?.Dispose();
            ScanViewModel?.Dispose();
            StructureViewModel?.Dispose();
            ZoneListViewModel?.Dispose();

            Utils.ChangeSignalService.Unsubscribe(Ctx.User, this);

            base.Dispose();
        }
    }
}
