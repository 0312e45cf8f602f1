/*
 * Builds the site list page for one user by splitting their sites into three groups, each filtered
 * by the search text and sorted by name. Own sites are the user's sites owned by the user's
 * customer ID, guest sites are the rest of the user's sites, and other sites are customer sites
 * the user has not joined. UpdateItemVisibility rebuilds the groups on every change signal and on
 * every search text change. LoadSites refreshes both of the user's site lists, and the groups pick
 * up the results through the change signal. A settings model for the active site is held alongside
 * and disposed with this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.Settings.Site
{
    [AssociatedView(typeof(Views.Settings.Site.SiteList))]
    public class SiteListViewModel : BaseViewModel<Model.User>
    {
        public Model.User User => Model;

        /// <summary>
        /// Starting as empty arrays lets the Has flags and TotalSiteCount read zero before the
        /// first rebuild, instead of failing on null.
        /// </summary>
        public IReadOnlyCollection<Model.Site> OwnSites { get; private set; } = new Model.Site[0];
        public IReadOnlyCollection<Model.Site> GuestSites { get; private set; } = new Model.Site[0];
        public IReadOnlyCollection<Model.Site> OtherSites { get; private set; } = new Model.Site[0];

        public SiteSettingsViewModel CurrentSiteSettings { get; }

        public bool HasOwnSites => OwnSites.Count > 0;
        public bool HasGuestSites => GuestSites.Count > 0;
        public bool HasOtherSites => OtherSites.Count > 0;
        /// <summary>
        /// True only with two or more user sites, since Count - 1 &gt; 0 means Count &gt; 1.
        /// </summary>
        public bool ShowSearch => User.UserSites.Count - 1 > 0;
        /// <summary>
        /// Guest sites appear only for users holding TECH_STAFF, even when some exist.
        /// </summary>
        public bool ShowGuestSites => HasGuestSites && User.HasRight(API.Right.TECH_STAFF);
        /// <summary>
        /// Sums the filtered groups, so while a search is active this counts matches, not all
        /// sites.
        /// </summary>
        public int TotalSiteCount =>
            OwnSites.Count + GuestSites.Count + OtherSites.Count;

        public LocalizedString TotalSiteCountText { get; }


        public string SearchText
        {
            get => (string)GetValue(SearchTextProperty);
            set => SetValue(SearchTextProperty, value);
        }

        public AsyncCommand LoadSites { get; }
        public AsyncCommand GoToSite { get; }
        public AsyncCommand NewSite { get; }

        public SiteListViewModel(Context ctx, Model.User user)
            : base(ctx, user)
        {
            // Turns off disposal on navigation for this model, and the next lines do the same for
            // the nested settings model.
            DisposeOnNavigation = false;

            // With no active site, the settings model gets null and leaves its child models unset.
            CurrentSiteSettings = new SiteSettingsViewModel(ctx, Ctx.ActiveSite);
            CurrentSiteSettings.DoNotDisposeOnNavigation();

            // Not on the user's update semaphore: holding it would keep both site list updates,
            // which take it themselves, from running.
            LoadSites = new AsyncCommand(DoLoadSites);
            GoToSite = new AsyncCommand(DoGoToSite);
            NewSite = new AsyncCommand(Push<NewSiteViewModel>);

            // Shows the fetching text while the semaphore is busy; otherwise it shows the total,
            // e.g. 4 own, 1 guest and 2 other sites give "Count: 7".
            TotalSiteCountText = new LocalizedString(() =>
                User.UpdateSemaphore.IsBusy
                    ? I18n.SitesFetching
                    : $"{I18n.Count}: {TotalSiteCount}");
            // The count text is re-read whenever the user's update semaphore flips busy or free.
            User.UpdateSemaphore.PropertyChanged += UpdateSemaphoreChanged;
        }

        private void UpdateSemaphoreChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) =>
            OnPropertyChanged(nameof(TotalSiteCountText));

        private async Task DoLoadSites()
        {
            // One after the other, as the user's updates share a semaphore that turns away a second
            // one while the first runs; the groups are rebuilt through the change signal, not here.
            await User.UpdateUserSites.ExecuteAsync();
            await User.UpdateCustomerSites.ExecuteAsync();
        }

        /// <summary>
        /// Anything that isn't a Site, null included, is ignored.
        /// </summary>
        private async Task DoGoToSite(object param)
        {
            if (param is Model.Site site)
                await Push(new SiteSettingsViewModel(Ctx, site));
        }

        /// <summary>
        /// Expects searchText already lower-cased; name and description are lower-cased the same
        /// invariant way, so the match ignores case.
        /// </summary>
        private bool SearchSite(Model.Site site, string searchText)
        {
            return site.Name.ToLowerInvariant().Contains(searchText)
                   || site.Description.ToLowerInvariant().Contains(searchText);
        }

        private void UpdateItemVisibility()
        {
            // Null or empty search text means no filtering.
            var search = !string.IsNullOrEmpty(SearchText);
            var searchText = search ? SearchText.ToLowerInvariant() : string.Empty;

            OwnSites = User.UserSites.Where(
                    site => site.OwnerID == User.CustomerID)
                .Where(
                    site => !search
                            || SearchSite(site, searchText))
                .OrderBy(site => site.Name).ToArray();

            // The complement of the own filter, so own and guest together hold every user site
            // exactly once.
            GuestSites = User.UserSites.Where(
                    site => site.OwnerID != User.CustomerID)
                .Where(
                    site => !search
                            || SearchSite(site, searchText))
                .OrderBy(site => site.Name).ToArray();

            // Drops customer sites already among the user's sites, using the Site type's own
            // equality.
            OtherSites = User.CustomerSites
                .Where(site => !User.UserSites.Contains(site))
                .Where(
                    site => !search
                            || SearchSite(site, searchText))
                .OrderBy(site => site.Name).ToArray();

            // A null name announces that every property changed, so bindings re-read the three
            // lists, the Has flags, ShowSearch and the count text together.
            OnPropertyChanged(null);
        }

        public override void OnChangeSignaled(object source, string[] changes)
        {
            UpdateItemVisibility();
        }

        #region static

        /// <summary>
        /// Defaults to null; SearchTextChanged runs on each new value.
        /// </summary>
        public static readonly BindableProperty
            SearchTextProperty = BindableProperty.Create(
                nameof(SearchText),
                typeof(string),
                typeof(SiteListViewModel),
                null, BindingMode.OneWay, null,
                SearchTextChanged);

        /// <summary>
        /// The static callback casts back to the view model to rebuild the groups with the new
        /// text.
        /// </summary>
        private static void SearchTextChanged(BindableObject obj,
            object old_value,
            object new_value)
        {
            if (obj is SiteListViewModel vm)
                vm.UpdateItemVisibility();
        }

        #endregion

        /// <summary>
        /// Disposing the active-site settings model leaves the active site itself alone, because
        /// that model was marked not to dispose on navigation; the semaphore handler added in the
        /// constructor is removed here.
        /// </summary>
        public override void Dispose()
        {
            CurrentSiteSettings.Dispose();
            User.UpdateSemaphore.PropertyChanged -= UpdateSemaphoreChanged;
            base.Dispose();
        }
    }
}
