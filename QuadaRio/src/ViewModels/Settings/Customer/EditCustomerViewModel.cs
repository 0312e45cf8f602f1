/*
 * Edits one customer; the view calls one Set method per field, and each sends only that field
 * through Customer.Edit. Showing the page starts refreshes of the customer's sites and users
 * without awaiting them. New sites and users are created from a prompted name or email address. A
 * site then opens in SiteSettingsViewModel, while a user is only shown in an alert with its
 * contact details and rights.
 */
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using QuadaRio.ViewModels.Settings.Site;

namespace QuadaRio.ViewModels.Settings.Customer
{
    /// <summary>
    /// One customer: its details (each saved on its own), its sites and its users.
    /// </summary>
    [AssociatedView(typeof(Views.Settings.Customer.EditCustomerView))]
    public class EditCustomerViewModel : BaseViewModel<Model.Customer>
    {
        public Model.Customer Customer => Model;

        public bool NoSites => Customer.Sites.Count == 0;
        public bool NoUsers => Customer.Users.Count == 0;

        public AsyncCommand CreateSite { get; }
        public AsyncCommand EditSite { get; }
        public AsyncCommand CreateUser { get; }
        public AsyncCommand EditUser { get; }

        public EditCustomerViewModel(Context ctx, Model.Customer customer) : base(ctx, customer)
        {
            CreateSite = new AsyncCommand(DoCreateSite);
            // Bound list items arrive as object, so any parameter that is not a SiteInfo does
            // nothing; EditUser below works the same way.
            EditSite = new AsyncCommand(param => param is SiteInfo info ? DoEditSite(info) : Task.CompletedTask);
            CreateUser = new AsyncCommand(DoCreateUser);
            EditUser = new AsyncCommand(param => param is UserInfo info ? DoShowUser(info) : Task.CompletedTask);
        }

        public override Task AfterNavigationAsync()
        {
            // Both refreshes are started with Execute and not awaited, so navigation completes
            // while the lists load.
            Customer.UpdateSites.Execute();
            Customer.UpdateUsers.Execute();
            return base.AfterNavigationAsync();
        }

        public Task SetName(object sender, string value) => Customer.Edit(name: value);
        public Task SetCustomID(object sender, string value) => Customer.Edit(customId: value);
        public Task SetContactName(object sender, string value) => Customer.Edit(contactName: value);
        public Task SetContactEmail(object sender, string value) => Customer.Edit(contactEmail: value);
        public Task SetContactPhone(object sender, string value) => Customer.Edit(contactPhone: value);

        private async Task DoCreateSite()
        {
            var name = await Application.Current.MainPage.DisplayPromptAsync(I18n.SiteCreate, I18n.Name + ":",
                I18n.OK, I18n.Cancel);
            if (string.IsNullOrWhiteSpace(name))
                return;

            // The site that CreateSite returns opens for editing straight away.
            await DoEditSite(await Customer.CreateSite(name.Trim()));
        }

        /// <summary>
        /// Opens the site's settings, on the user's own Site object when the user has one.
        /// </summary>
        private async Task DoEditSite(SiteInfo info)
        {
            // A site the user already has is reused. Otherwise a new Site is built from the ID and
            // filled from the SiteInfo without waiting, so the settings page may open before its
            // fields are assigned.
            var site = Ctx.User.FindSite(info.SiteID);
            if (site == null)
            {
                site = new Model.Site(Customer.Cloud, info.SiteID);
                site.AssignFrom(info).FireAndForget();
            }
            await Push(new SiteSettingsViewModel(Ctx, site));
        }

        private async Task DoCreateUser()
        {
            var email = await Application.Current.MainPage.DisplayPromptAsync(I18n.AccountCreate, I18n.EmailAddress,
                I18n.OK, I18n.Cancel, null, -1, Keyboard.Email);
            if (string.IsNullOrWhiteSpace(email))
                return;

            // Unlike a new site, the new user is not opened afterwards.
            await Customer.CreateUser(email.Trim());
        }

        private Task DoShowUser(UserInfo user)
        {
            // Null rights give an empty last line; otherwise the enum names are joined, so two
            // rights appear as "A, B".
            var rights = string.Join(", ", (user.Info.Rights ?? new Right[0]).Select(right => right.ToString()));
            return Application.Current.MainPage.DisplayAlert(user.UserName,
                $"{I18n.Email}: {user.Info.Email}\n{I18n.SMS}: {user.Info.SMS}\n{rights}", I18n.OK);
        }
    }
}
