/*
 * Keeps a filtered copy of the user's customers in Customers. The copy is rebuilt at construction,
 * on every change of the search text and whenever a change is signaled. Showing the page starts
 * User.UpdateCustomers without awaiting it. Creating a customer prompts for a name and then opens
 * the new customer's edit page, the same page Edit opens for an existing one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.Settings.Customer
{
    /// <summary>
    /// The customers the user may manage, filtered by name or custom ID.
    /// </summary>
    [AssociatedView(typeof(Views.Settings.Customer.CustomerListView))]
    public class CustomerListViewModel : BaseViewModel<Model.User>
    {
        public Model.User User => Model;

        public IReadOnlyList<Model.Customer> Customers { get; private set; } = new Model.Customer[0];

        public string SearchText
        {
            get => (string)GetValue(SearchTextProperty);
            set => SetValue(SearchTextProperty, value);
        }

        /// <summary>
        /// The binding is TwoWay, so the view's entry writes back, and every change, including to
        /// null, reruns the filter.
        /// </summary>
        public static readonly BindableProperty SearchTextProperty = BindableProperty.Create(nameof(SearchText),
            typeof(string), typeof(CustomerListViewModel), null, BindingMode.TwoWay,
            propertyChanged: (obj, _, __) => ((CustomerListViewModel)obj).UpdateCustomers());

        public AsyncCommand Update { get; }
        public AsyncCommand CreateNew { get; }
        public AsyncCommand Edit { get; }

        public CustomerListViewModel(Context ctx, Model.User user) : base(ctx, user)
        {
            // Kept by the settings menu, which disposes it.
            DisposeOnNavigation = false;

            Update = new AsyncCommand(() => User.UpdateCustomers.ExecuteAsync());
            CreateNew = new AsyncCommand(DoCreateNew);
            Edit = new AsyncCommand(param => param is Model.Customer customer
                ? Push(new EditCustomerViewModel(Ctx, customer))
                : Task.CompletedTask);

            UpdateCustomers();
        }

        public override Task AfterNavigationAsync()
        {
            // Execute rather than ExecuteAsync, so navigation is not held up by the refresh.
            Update.Execute();
            return base.AfterNavigationAsync();
        }

        public override void OnChangeSignaled(object source, string[] changes)
        {
            UpdateCustomers();
        }

        private void UpdateCustomers()
        {
            // Trimmed and lowercased once; text made only of spaces becomes empty and shows all
            // customers.
            var search = SearchText?.Trim().ToLowerInvariant();
            // Example: the search "ab" keeps a customer named "Abbey" and one with custom ID
            // "X-AB1". A null name or ID counts as an empty string.
            Customers = string.IsNullOrEmpty(search)
                ? User.Customers.ToList()
                : User.Customers.Where(c => (c.Name ?? "").ToLowerInvariant().Contains(search)
                                            || (c.CustomID ?? "").ToLowerInvariant().Contains(search)).ToList();
            OnPropertyChanged(nameof(Customers));
        }

        private async Task DoCreateNew()
        {
            var name = await Application.Current.MainPage.DisplayPromptAsync(I18n.CustomerCreate, I18n.Name + ":",
                I18n.OK, I18n.Cancel);
            // Cancelling, or entering blank text, creates nothing.
            if (string.IsNullOrWhiteSpace(name))
                return;

            var customer = await User.CreateCustomer(name.Trim());
            await Push(new EditCustomerViewModel(Ctx, customer));
        }
    }
}
