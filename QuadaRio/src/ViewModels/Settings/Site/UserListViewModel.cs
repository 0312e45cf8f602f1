/*
 * Splits a site's users into two groups for a page with two titled sections: those whose customer
 * ID equals the site's owner ID, and the rest. The lists, counts and localized titles are
 * recomputed from Site.SiteUsers each time they are read, so they show whatever users the site
 * holds at that moment. After navigation it starts the site's user update. A tapped user opens a
 * SiteUserDialog bound to a SiteUserViewModel, which is disposed once the dialog's task completes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Helpers;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Settings.Site;

namespace QuadaRio.ViewModels.Settings.Site
{
    /// <summary>
    /// The users of a site: those of the owning customer, and guests, whose access can be changed
    /// or who can be removed in a dialog.
    /// </summary>
    [AssociatedView(typeof(UserListView))]
    public class UserListViewModel : BaseViewModel<Model.Site>
    {
        public Model.Site Site => Model;

        /// <summary>
        /// A site with no user list yet counts as having no users.
        /// </summary>
        private IEnumerable<SiteUserInfo> Users => Site.SiteUsers ?? new SiteUserInfo[0];

        /// <summary>
        /// The two filters split the users exactly, so the two group counts always add up to
        /// UserCountText's count.
        /// </summary>
        public IReadOnlyList<SiteUserInfo> CustomerUsers => Users.Where(user => user.CustomerID == Site.OwnerID).ToList();
        public IReadOnlyList<SiteUserInfo> GuestUsers => Users.Where(user => user.CustomerID != Site.OwnerID).ToList();

        public string UserCountText => $"{I18n.Count}: {Users.Count()}";

        public LocalizedString PageTitle { get; }
        public LocalizedString CustomerUsersTitle { get; }
        public LocalizedString GuestUsersTitle { get; }

        public AsyncCommand ShowGuestUserDialog { get; }

        public UserListViewModel(Context ctx, Model.Site site) : base(ctx, site)
        {
            // Kept by the site's settings, which dispose it.
            DisposeOnNavigation = false;

            PageTitle = new LocalizedString(() => I18n.Users + ": " + Site.Name);
            CustomerUsersTitle = new LocalizedString(() => $"{I18n.CustomerUsers} ({CustomerUsers.Count})");
            GuestUsersTitle = new LocalizedString(() => $"{I18n.GuestUsers} ({GuestUsers.Count})");
            // A parameter that is not a SiteUserInfo does nothing.
            ShowGuestUserDialog = new AsyncCommand(param => param is SiteUserInfo user ? DoShowGuestUserDialog(user) : Task.CompletedTask);
        }

        public override Task AfterNavigationAsync()
        {
            Site.UpdateUsers.Execute();
            return base.AfterNavigationAsync();
        }

        private async Task DoShowGuestUserDialog(SiteUserInfo user)
        {
            var dialog = new SiteUserDialog();
            using (var vm = new SiteUserViewModel(Ctx, Site, user, dialog.Cancel))
            {
                dialog.BindingContext = vm;
                await dialog.ShowDialogAsync();
            }
        }
    }
}
