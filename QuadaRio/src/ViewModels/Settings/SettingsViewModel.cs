using System.Threading.Tasks;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using QuadaRio.ViewModels.Settings.Customer;
using QuadaRio.ViewModels.Settings.Site;
using QuadaRio.ViewModels.SiteVM;
using Xamarin.Forms;

namespace QuadaRio.ViewModels.Settings
{
    /// <summary>
    /// The settings menu of the signed-in user: account, alarm settings of the active site, sites,
    /// joining a site by its code, customers and about. Also the context of the welcome page.
    /// </summary>
    [AssociatedView(typeof(Views.Settings.SettingsView))]
    public class SettingsViewModel : BaseViewModel<Model.User>
    {
        public Model.User User => Model;

        /// <summary>
        /// The alarm settings of the active site; null without one.
        /// </summary>
        public ActionListViewModel ActionListVm { get; }
        public SiteListViewModel SiteListViewModel { get; }
        public CustomerListViewModel CustomerListViewModel { get; }

        public bool ShowSiteList => User.UserSites.Count > 0 || User.CustomerSites.Count > 0;
        public bool ShowCustomerArea => User.HasRight(Right.CUSTOMER_ADMIN);
        public bool ShowCustomerList => User.HasRight(Right.TECH_STAFF);

        public AsyncCommand UserSettingsCommand { get; }
        public AsyncCommand ShowAlarmSettings { get; }
        public AsyncCommand JoinSite { get; }
        public AsyncCommand EditCustomer { get; }
        public AsyncCommand AboutCommand { get; }

        public SettingsViewModel(Context ctx) : base(ctx, ctx.User)
        {
            if (Ctx.ActiveSite != null)
                ActionListVm = new ActionListViewModel(ctx, Ctx.ActiveSite);
            SiteListViewModel = new SiteListViewModel(ctx, User);
            CustomerListViewModel = new CustomerListViewModel(ctx, User);

            UserSettingsCommand = new AsyncCommand(() => Push(Ctx.UserSettings));
            ShowAlarmSettings = new AsyncCommand(() => Push(ActionListVm), () => ActionListVm != null);
            JoinSite = new AsyncCommand(DoJoinSite);
            EditCustomer = new AsyncCommand(param => param is Model.Customer customer
                ? Push(new EditCustomerViewModel(Ctx, customer))
                : Task.CompletedTask);
            AboutCommand = new AsyncCommand(() => Ctx.Navigation.PushAsync(new Views.AboutPage()));
        }

        public override Task AfterNavigationAsync()
        {
            // The alarm count, the site list and the own customer are loaded without holding up
            // navigation; the own customer after the sites, since the user's updates share a
            // semaphore that turns away one started while another runs.
            ActionListVm?.Site.UpdateActionsAndReceivers.Execute();
            LoadAsync().FireAndForget();
            return base.AfterNavigationAsync();
        }

        private async Task LoadAsync()
        {
            await SiteListViewModel.LoadSites.ExecuteAsync();
            if (ShowCustomerArea)
                await User.UpdateOwnCustomers.ExecuteAsync();
        }

        /// <summary>
        /// Asks for a site code, shows the site it belongs to, and after confirmation joins it and
        /// makes it the active site.
        /// </summary>
        private async Task DoJoinSite()
        {
            var code = await Application.Current.MainPage.DisplayPromptAsync(I18n.SiteJoin, I18n.SiteCodeUsage,
                I18n.OK, I18n.Cancel, I18n.SiteCode);
            if (string.IsNullOrWhiteSpace(code))
                return;
            code = code.Trim();

            var info = await User.GetSiteInfoFromCode(code);
            var join = await Application.Current.MainPage.DisplayAlert(I18n.SiteJoin,
                $"{I18n.SiteJoin} \"{info.Name}\"", I18n.OK, I18n.Cancel);
            if (!join)
                return;

            if (!await User.UseSiteCode(code))
            {
                await Application.Current.MainPage.DisplayAlert(I18n.SiteJoin, I18n.SiteCodeInvalid, I18n.OK);
                return;
            }

            await User.UpdateUserSites.ExecuteAsync();
            var site = User.FindSite(info.SiteID);
            if (site != null)
                await Ctx.ChangeSite(site);
        }

        public override void Dispose()
        {
            ActionListVm?.Dispose();
            SiteListViewModel.Dispose();
            CustomerListViewModel.Dispose();
            base.Dispose();
        }
    }
}
