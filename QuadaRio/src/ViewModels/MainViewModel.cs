/*
 * Runs the main screen for a user. It splits the user's sites into owned and guest lists of
 * SiteItem and keeps one SiteViewModel for the active site. After navigation it builds the lists
 * before asking the context to pick a site. Each rebuild, and disposal, first disposes the old
 * items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using QuadaRio.ViewModels.SiteVM;
using QuadaRio.Views.Main;

namespace QuadaRio.ViewModels
{
    [AssociatedView(typeof(MainView))]
    public class MainViewModel : BaseViewModel<User>
    {
        public User User => Model;

        public SiteViewModel? CurrentSiteViewModel { get; private set; } = null;

        public bool HasOwnedSites => OwnedSites.Any();
        public bool HasGuestSites => GuestSites.Any();

        public IReadOnlyCollection<SiteItem> OwnedSites { get; private set; } = new SiteItem[0];
        public IReadOnlyCollection<SiteItem> GuestSites { get; private set; } = new SiteItem[0];

        public AsyncCommand ShowSettings { get; }

        public MainViewModel(Context ctx, User user) : base(ctx, user)
        {
            ShowSettings = new AsyncCommand(() =>
            {
                HideMainDrawer();
                return Push<Settings.SettingsViewModel>();
            });
        }

        public override async Task AfterNavigationAsync()
        {
            // Both arguments are ignored; this just forces a full rebuild of the lists.
            OnChangeSignaled(null, null);
            await Ctx.PickSite();
        }

        internal void ActiveSiteChanged(Site? site)
        {
            // A null site keeps the current site view model rather than clearing it.
            if (site == null) return;

            // The previous site view model is disposed before being replaced, so at most one stays
            // alive.
            CurrentSiteViewModel?.Dispose();
            CurrentSiteViewModel = new SiteViewModel(Ctx, site);
            OnPropertyChanged(nameof(CurrentSiteViewModel));
        }

        public override void OnChangeSignaled(object source, string[] changes)
        {
            OwnedSites.DisposeItems();
            GuestSites.DisposeItems();
            // A site whose OwnerID equals the user's CustomerID is owned; every other site is a
            // guest site, so each site lands in exactly one list.
            OwnedSites = User.UserSites.Where(site => site.OwnerID == User.CustomerID)
                .Select(site => new SiteItem(this, site))
                .ToArray();
            GuestSites = User.UserSites.Where(site => site.OwnerID != User.CustomerID)
                .Select(site => new SiteItem(this, site))
                .ToArray();

            // A null name reports every property as changed, refreshing both lists and the
            // HasOwnedSites and HasGuestSites flags.
            OnPropertyChanged(null);
        }

        public static void HideMainDrawer()
        {
            // Does nothing unless the main page is a FlyoutPage.
            if (App.Current.MainPage is Xamarin.Forms.FlyoutPage flyout)
                flyout.IsPresented = false;
        }

        public override void Dispose()
        {
            OwnedSites.DisposeItems();
            GuestSites.DisposeItems();

            base.Dispose();
        }
    }
}
