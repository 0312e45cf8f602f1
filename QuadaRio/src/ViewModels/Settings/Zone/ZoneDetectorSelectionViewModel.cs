/*
 * Lets the user choose which detector addresses of a site belong to one zone, holding each change
 * as a pending state on a DetectorItem until it is saved. Items has one item per site address with
 * a non-negative type, sorted by name, and GroupedItems groups the items that are not Unselected
 * by their state for display. Toggling moves an item between Selected, Remove, Add, Move and
 * Unselected. Save sends one zone change per pending item, empties the lists and reloads the
 * site's addresses. Change signals from the site rebuild Items and keep the pending states that
 * still fit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.Utils.Navigation;
using QuadaRio.Views.Parts;
using QuadaRio.Views.Settings;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.Settings.Zone
{
    [AssociatedView(typeof(ZoneDetectorSelectionPage))]
    public class ZoneDetectorSelectionViewModel : BaseViewModel<Model.Zone>, INavigationAware
    {

        #region Properties

        public Model.Zone Zone => Model;

        public Model.Site Site { get; }
        /// <summary>
        /// Builds a new collection on every read, so the dialog gets a snapshot of the items that
        /// are Unselected when it opens.
        /// </summary>
        public ObservableCollection<DetectorItem> UnselectedItems => new ObservableCollection<DetectorItem>(Items.Where(i => i.State == DetectorItemState.Unselected));

        public ObservableCollection<DetectorItem> Items { get; private set; }
            = new ObservableCollection<DetectorItem>();

        public ObservableCollection<DetectorItemGroup> GroupedItems { get; private set; }
            = new ObservableCollection<DetectorItemGroup>();

        /// <summary>
        /// Only Add, Move and Remove count as changes, because Selected and Unselected match the
        /// address's current zone; Reset and Save use this as their can-execute test.
        /// </summary>
        public bool AnyChanges => Items.Any(i => i.State != DetectorItemState.Unselected && i.State != DetectorItemState.Selected);

        public AsyncCommand ShowDialogCommand { get; }
        public AsyncCommand ToggleCommand { get; }
        public AsyncCommand RefreshCommand { get; }
        public AsyncCommand ResetCommand { get; }
        public AsyncCommand SaveCommand { get; }

        #endregion

        #region Data Binding Properties

        /// <summary>
        /// Two-way bound; the change callback re-filters item visibility each time the text
        /// changes.
        /// </summary>
        public static readonly BindableProperty SearchTextProperty = BindableProperty.Create(nameof(SearchText), typeof(string), typeof(ZoneDetectorSelectionViewModel), null, BindingMode.TwoWay, null, SearchTextChanged);

        public string SearchText
        {
            get => (string)GetValue(SearchTextProperty);
            set => SetValue(SearchTextProperty, value);
        }

        #endregion

        #region Constructor

        public ZoneDetectorSelectionViewModel(Context ctx, Model.Zone model, Model.Site site)
            : base(ctx, model)
        {
            // Owned and disposed by ZoneSettingsViewModel, so leaving the page keeps it for the next visit.
            DisposeOnNavigation = false;
            Site = site;
            // Signals from the site reach OnChangeSignaled and rebuild the items; Dispose
            // unsubscribes.
            ChangeSignalService.Subscribe(Site, this);

            ShowDialogCommand = new AsyncCommand(DoShowDialog);
            ToggleCommand = new AsyncCommand(DoToggle);
            RefreshCommand = new AsyncCommand(DoRefresh);
            ResetCommand = new AsyncCommand(DoReset, () => AnyChanges);
            SaveCommand = new AsyncCommand(DoSave, () => AnyChanges);

            UpdateItems();
        }

        #endregion

        #region Command Handlers

        async Task DoShowDialog()
        {
            // Offers only unselected items and filters them by a case-insensitive name match; a
            // null result means the dialog was cancelled.
            var selected = await new ZoneAddDetectorsDialog
            {
                Title = I18n.Add,
                BindingType = typeof(DetectorItem),
                Options = UnselectedItems,
                SearchFilterFunction = (obj, text) => (obj as DetectorItem)?.Address.Name.ToLowerInvariant().Contains(text.ToLowerInvariant()) ?? false
            }.ShowMultiDialogAsync<DetectorItem>();

            if (selected == null)
            {
                return;
            }

            foreach (var option in selected)
            {
                // Each chosen item starts as Unselected, so toggling makes it Add if its address
                // has no zone or Move if it belongs to another zone.
                ToggleItem(option);
            }

            UpdateGroupedItems();
        }

        Task DoToggle(object param)
        {
            if (param is DetectorItem item)
            {
                ToggleItem(item);
            }
            UpdateGroupedItems();
            return Task.CompletedTask;
        }

        async Task DoRefresh()
        {
            // Only reloads the site's addresses; Items is rebuilt by UpdateItems, which runs on a
            // change signal or on a new navigation.
            await Site.UpdateAddresses.ExecuteAsync();
        }

        /// <summary>
        /// Resets all modifications
        /// </summary>
        async Task DoReset()
        {
            if (!AnyChanges)
            {
                return;
            }

            if (!await App.Current.MainPage.DisplayAlert(I18n.Detectors, I18n.ResetDetectorsConfirmation, I18n.OK, I18n.Cancel))
            {
                return;
            }
            // Dropping all items, instead of letting UpdateItems reuse them, discards every
            // pending state: new items get Selected or Unselected from each address's current
            // zone. The new Items instance is announced by the OnPropertyChanged(null) at the end
            // of UpdateItems.
            Items.DisposeItems();
            Items = new ObservableCollection<DetectorItem>();

            GroupedItems = new ObservableCollection<DetectorItemGroup>();

            UpdateItems();
        }

        /// <summary>
        /// Sends all configuration changes to the server
        /// </summary>
        async Task DoSave()
        {
            if (!AnyChanges)
                return;

            var additions = Items.Count(i => i.State == DetectorItemState.Add).FormatZeroOneMany(I18n.AddDetector);
            var moves = Items.Count(i => i.State == DetectorItemState.Move).FormatZeroOneMany(I18n.MoveDetector);
            var removals = Items.Count(i => i.State == DetectorItemState.Remove).FormatZeroOneMany(I18n.RemoveDetector);

            // Joining, collapsing double newlines and trimming removes the gaps left by counts
            // that format as empty text; for example "A", "" and "R" join to A\n\nR and become
            // A\nR, while "", "" and "R" become \n\nR, then \nR, then R.
            var message = string.Join("\n", additions, moves, removals).Replace("\n\n", "\n").Trim();

            if (!await App.Current.MainPage.DisplayAlert(I18n.Detectors, message, I18n.OK, I18n.Cancel))
            {
                return;
            }

            var tasks = new List<Task>();

            foreach (var item in Items)
            {
                if (item.State != DetectorItemState.Unselected && item.State != DetectorItemState.Selected)
                {
                    // Remove writes an empty zone, which takes the address out of the zone; Add
                    // and Move both write this zone's ID.
                    var zoneId = item.State == DetectorItemState.Remove ? "" : Zone.ID;
                    tasks.Add(item.Address.ChangeConfig("zone", zoneId, false));
                }
            }

            // Items are dropped before the reload so the next UpdateItems builds them from the new
            // addresses instead of keeping the old pending states.
            Items.DisposeItems();
            Items = new ObservableCollection<DetectorItem>();

            GroupedItems = new ObservableCollection<DetectorItemGroup>();

            var waitPage = await IndicatorPage.Show(I18n.Detectors + "...");
            // Continues when every change finishes or when the user dismisses the wait page,
            // whichever comes first; dismissing does not stop the changes still running.
            await Task.WhenAny(Task.WhenAll(tasks), waitPage.WaitDismissal());
            await waitPage.Dismiss();

            await RefreshCommand.ExecuteAsync();
        }

        #endregion

        #region Utils

        /// <summary>
        /// Selected becomes Remove, Remove becomes Selected, Add or Move becomes Unselected, and
        /// Unselected becomes Add when the address has no zone or Move when it belongs to another
        /// zone. While the address's zone stays the same, toggling twice returns the item to its
        /// starting state.
        /// </summary>
        public void ToggleItem(DetectorItem item)
        {
            item.State = item.State switch
            {
                DetectorItemState.Selected => DetectorItemState.Remove,
                DetectorItemState.Add or DetectorItemState.Move => DetectorItemState.Unselected,
                DetectorItemState.Remove => DetectorItemState.Selected,
                DetectorItemState.Unselected => item.Address.Zone == null ? DetectorItemState.Add : DetectorItemState.Move,
                _ => item.State
            };

            // Reset and Save can run only while AnyChanges is true, and this toggle may have
            // changed it.
            ResetCommand.ChangeCanExecute();
            SaveCommand.ChangeCanExecute();
        }

        void UpdateGroupedItems()
        {
            // Unselected items are left out; the rest form one group per state, ordered by the
            // numeric value of the state.
            GroupedItems = new ObservableCollection<DetectorItemGroup>(Items
                .Where(i => i.State != DetectorItemState.Unselected)
                .GroupBy(i => i.State)
                .Select(g => new DetectorItemGroup(g))
                .OrderBy(g => (int)g.Key)
            );

            foreach (var group in GroupedItems)
            {
                group.UpdateVisibility();
            }

            // GroupedItems is a new instance each time, so the binding has to be told to read it
            // again.
            OnPropertyChanged(nameof(GroupedItems));
        }

        void UpdateItems()
        {
            var validItems = new List<DetectorItem>();

            foreach (var address in Site.Addresses.Where(addr => (int)addr.Type >= 0).OrderBy(addr => addr.Name.ToLowerInvariant()))
            {
                // Reusing the existing item keeps its pending state so the check below can keep or
                // drop it.
                var item = Items.FirstOrDefault(i => i.Address == address);

                if (item == null)
                {
                    item = new DetectorItem(Ctx, address)
                    {
                        State = address.Zone == Zone ? DetectorItemState.Selected : DetectorItemState.Unselected,
                    };
                }
                else
                {
                    // A pending state survives only while it still fits the address's current
                    // zone. For example, a Remove item stays Remove while its address is still in
                    // this zone but becomes Unselected once the address has no zone, and a Move
                    // item whose address is now in this zone becomes Selected.
                    if (address.Zone == Zone)
                        item.State = item.State == DetectorItemState.Remove ? DetectorItemState.Remove : DetectorItemState.Selected;
                    else if (address.Zone == null)
                        item.State = item.State == DetectorItemState.Add ? DetectorItemState.Add : DetectorItemState.Unselected;
                    else
                        item.State = item.State == DetectorItemState.Move ? DetectorItemState.Move : DetectorItemState.Unselected;
                }

                validItems.Add(item);
            }

            // Items whose address is no longer listed are disposed before the list is refilled.
            Items.Except(validItems).DisposeItems();

            // Cleared and refilled in place so bindings on the existing collection see the new
            // contents and order.
            Items.Clear();

            foreach (var item in validItems)
            {
                Items.Add(item);
            }

            UpdateGroupedItems();
            UpdateItemVisibility();
        }

        void UpdateItemVisibility()
        {
            // A blank or whitespace search shows every item; otherwise an item is visible when its
            // name contains the text, ignoring case.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                foreach (var item in Items)
                {
                    item.IsVisible = true;
                }
            }
            else
            {
                foreach (var item in Items)
                {
                    item.IsVisible = item.Address.Name.ToLowerInvariant().Contains(SearchText.ToLowerInvariant());
                }
            }

            foreach (var group in GroupedItems)
            {
                group.UpdateVisibility();
            }

            // A null property name reports every property as changed, which refreshes Items,
            // UnselectedItems and AnyChanges together.
            OnPropertyChanged(null);
        }

        public override void OnChangeSignaled(object source, string[] changes)
        {
            UpdateItems();
        }

        #endregion

        #region BindableProperty Changed

        /// <summary>
        /// BindableProperty callbacks are static, so this passes the change to the instance that
        /// owns the property.
        /// </summary>
        static void SearchTextChanged(BindableObject obj, object old_value, object new_value)
        {
            (obj as ZoneDetectorSelectionViewModel)?.UpdateItemVisibility();
        }

        #endregion

        #region Lifecycle

        public override void Dispose()
        {
            ChangeSignalService.Unsubscribe(Site, this);

            Items.DisposeItems();
            Items = new ObservableCollection<DetectorItem>();

            GroupedItems = new ObservableCollection<DetectorItemGroup>();

            base.Dispose();
        }

        public void OnNavigatedFrom(NavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
            // Only a new navigation rebuilds the items; coming back to the page keeps the pending
            // changes.
            if (parameters.GetNavigationMode() == NavigationMode.New)
            {
                UpdateItems();
            }
        }

        #endregion

    }
}
