/*
 * Lists a site's addresses as AddressItem wrappers, rebuilt from Site.Addresses at construction
 * and on every change signal. The rebuild keeps the existing wrapper for each address still
 * present and disposes the wrappers that were dropped. Selection toggles and item changes raise a
 * change for all properties and re-check the remove command. That command asks for confirmation
 * and passes the selected addresses to Site.RemoveAddresses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace QuadaRio.ViewModels.Settings.Site
{
    [AssociatedView(typeof(Views.Settings.Site.AddressListView))]
    public class AddressListViewModel : BaseViewModel<Model.Site>
    {
        public Model.Site Site => Model;

        public AsyncCommand RemoveAddresses { get; }

        public LocalizedString AddressCountText { get; }

        public LocalizedString PageTitle { get; }

        /// <summary>
        /// Starts as an empty array, so the first UpdateItems can search and diff it.
        /// </summary>
        public IReadOnlyList<AddressItem> AddressItems { get; private set; } = new AddressItem[0];

        public AddressListViewModel(Context ctx, Model.Site model) : base(ctx, model)
        {
            DisposeOnNavigation = false;

            RemoveAddresses = new AsyncCommand(DoRemoveAddresses, () => AddressItems.Any(addr => addr.IsSelected));

            UpdateItems();

            PageTitle = new LocalizedString(() => Resources.I18n.Addresses + ": " + Site.Name);

            // Shows a fetching message while either the address update or the site update is
            // running, and the count otherwise.
            AddressCountText = new LocalizedString(() => (Site.UpdateAddresses.IsExecuting || Site.UpdateSite.IsExecuting)
                ? Resources.I18n.AddressesFetching
                : $"{Resources.I18n.Count}: {AddressItems.Count}"
            );
        }

        public override void OnChangeSignaled(object source, string[] changes)
        {
            UpdateItems();
        }

        /// <summary>
        /// A null Site or null address list yields an empty list. A wrapper is reused when its
        /// Address equals the new address, which keeps its selection.
        /// </summary>
        private void UpdateItems()
        {
            var newList = new List<AddressItem>();
            foreach (var address in Site?.Addresses ?? new Model.Address[0])
            {
                newList.Add(AddressItems.FirstOrDefault(item => item.Address == address) ?? new AddressItem(this, address));
            }

            // Disposes only the wrappers that were not carried into the new list, before the list
            // is replaced.
            AddressItems
                .Except(newList)
                .DisposeItems();

            AddressItems = newList;
            // A null property name tells bindings that every property changed, including the count
            // and title texts.
            OnPropertyChanged(null);
        }

        private async Task DoRemoveAddresses()
        {
            var toRemove = AddressItems.Where(item => item.IsSelected).Select(item => item.Address).ToArray();
            if (toRemove.Length == 0) return;

            // The first address's name is passed for the single-address wording of the question.
            var question = Utils.Formatting.FormatZeroOneMany(toRemove.Length, Resources.I18n.SiteRemoveAddress, toRemove[0].Name, Site.Name);
            var remove = await App.Current.MainPage.DisplayAlert(Resources.I18n.AddressRemove, question, Resources.I18n.Delete, Resources.I18n.Cancel);
            if (remove)
            {
                await Site.RemoveAddresses(toRemove);
            }
        }

        public string SelectButtonText => Utils.Formatting.FormatZeroOneMany(AddressItems.Count(addr => addr.IsSelected), Resources.I18n.SelectedCount);

        public string SelectButtonIcon
        {
            get
            {
                if (AddressItems.All(e => e.IsSelected)) return "\uF14A"; // fas: check-square
                else if (AddressItems.Any(e => e.IsSelected)) return "\uF146"; // fas: minus-square
                else return "\uF0C8"; // fas: square
            }
        }

        /// <summary>
        /// A new Command is built each time this property is read.
        /// </summary>
        public ICommand SelectButtonAction => new Command(DoSelectButtonAction);

        public void DoSelectButtonAction()
        {
            var selectState = !AddressItems.Any(addr => addr.IsSelected);
            foreach (var item in AddressItems)
            {
                item.IsSelected = selectState;
            }

            OnPropertyChanged(null);
            RemoveAddresses.ChangeCanExecute();
        }

        /// <summary>
        /// Public so that each AddressItem, which is given this view model, can report selection
        /// changes.
        /// </summary>
        public void ItemChanged()
        {
            OnPropertyChanged(null);
            RemoveAddresses.ChangeCanExecute();
        }

        public override void Dispose()
        {
            // Disposes the wrappers before the base view model.
            AddressItems.DisposeItems();
            base.Dispose();
        }
    }
}
