/*
 * Shows a site's addresses grouped by their System value, taken either from the addresses directly
 * under the drawing being browsed or, in flat mode, from every descendant address of the root
 * drawing. CreateGroups rebuilds the groups when the parent view model changes, when a change is
 * signaled, on drawing navigation and on a view toggle. After each rebuild, UpdateVisibility marks
 * items through FilterAddress, which combines the abnormal-only filter with the search text.
 * CanNavigate turns back navigation into a step up the drawing tree. Sync sends the filtered
 * address IDs to the server.
 */
using System.Linq;
using System.Windows.Input;

using System.Threading.Tasks;

using Xamarin.Forms;
using System.Collections.Generic;

using QuadaRio.API;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Services;
using QuadaRio.Utils;
using QuadaRio.Utils.Navigation;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Site;


namespace QuadaRio.ViewModels.SiteVM {
    [AssociatedView(typeof(SiteAddressView))]
    public class SiteAddressList : BaseViewModel<Site>, IConfirmNavigation {
        public Site Site => Model;
        public SiteViewModel Parent {get;}

        public static readonly BindableProperty IsFilterActiveProperty = BindableProperty.Create(nameof(IsFilterActive), typeof(bool), typeof(SiteAddressList), false,
            propertyChanged: IsFilterActiveChanged);

        public static readonly BindableProperty SearchTextProperty = BindableProperty.Create(nameof(SearchText), typeof(string), typeof(SiteAddressList), null,
            propertyChanged: SearchTextChanged);

        public static readonly BindableProperty IsFlatListProperty = BindableProperty.Create(nameof(IsFlatList), typeof(bool), typeof(SiteAddressList), false,
        propertyChanged: IsFlatListChanged);

        public IReadOnlyCollection<StringAddressGrouping> GroupedAddresses {get; private set;}
        public AsyncCommand ShowAddress {get;}
        public AsyncCommand SyncSensors {get;}
        public Command NavigateToDrawing {get;}
        public Command ToggleSensorView { get; }
        /// <summary>
        /// Each read returns a fresh command that flips IsFilterActive; the change callback then
        /// refreshes visibility and the filter icon.
        /// </summary>
        public ICommand ToggleFilterActive { get => new Command(() => { IsFilterActive = !IsFilterActive; }); }
        public bool IsFilterActive { get => (bool)GetValue(IsFilterActiveProperty); set => SetValue(IsFilterActiveProperty, value); }
        public string SearchText { get => (string)GetValue(SearchTextProperty); set => SetValue(SearchTextProperty, value); }
        public bool IsFlatList { get => (bool)GetValue(IsFlatListProperty); set => SetValue(IsFlatListProperty, value); }

        /// <summary>
        /// Shows the icon of the mode the toggle switches to: the flat list offers the site map
        /// icon, and the tree offers the list icon.
        /// </summary>
        public ImageSource SensorViewIcon {
            get {
                if (IsFlatList) {
                    return (ImageSource)Application.Current.Resources["SiteMapIcon"];
                }
                else {
                    return (ImageSource)Application.Current.Resources["ListIcon"];
                }
            }
        }
        public ImageSource FilterIconType {
            get {
                if (IsFilterActive) {
                    return (ImageSource)Application.Current.Resources["FilterIconActive"];
                }
                else {
                    return (ImageSource)Application.Current.Resources["FilterIcon"];
                }
            }
        }

        /// <summary>
        /// A null field stands for the root drawing, which the getter substitutes.
        /// </summary>
        private Drawing _currentSensorDrawing = null;
        public Drawing CurrentSensorDrawing {
            get => _currentSensorDrawing ?? Site.RootDrawing;
            set {
                if (value == _currentSensorDrawing) {
                    return;
                }
                _currentSensorDrawing = value;
                // Passing null raises change for every property, so the computed DrawingChildren,
                // DrawingParents and icons refresh together.
                OnPropertyChanged(null);
            }
        }

        /// <summary>
        /// Builds new list items on every read.
        /// </summary>
        public IReadOnlyCollection<DrawingListItem> DrawingChildren => CurrentSensorDrawing.Children.Select(drawing => new DrawingListItem(drawing)).ToArray();
        public IReadOnlyCollection<Drawing> DrawingParents => CurrentSensorDrawing.AncestorTree;

        public SiteAddressList(SiteViewModel parent) : base(parent.Ctx, parent.Site) {
            DisposeOnNavigation = false;
            Parent = parent;
            // Any property change on the parent, whatever its name, triggers a full regroup.
            Parent.PropertyChanged += (_, __) => { CreateGroups(); };

            ShowAddress = new AsyncCommand(DoShowAddress);
            SyncSensors = new AsyncCommand(DoSyncSensors);
            NavigateToDrawing = new Command(obj => { DoNavigateToDrawing(obj as Drawing); });
            ToggleSensorView = new Command(DoToggleView);

            // Groups must exist before UpdateVisibility, reached from the property callbacks,
            // iterates them.
            CreateGroups();
        }

        public override void OnChangeSignaled(object source, string[] changes) {
            CreateGroups();
        }

        /// <summary>
        /// Sorting by name before GroupBy keeps names ordered inside each group. For example, A and
        /// C in system S1 and B in system S2 give the groups S1 [A, C] and S2 [B].
        /// </summary>
        private void CreateGroups() {
            IEnumerable<Address> addresses;

            if (!IsFlatList) {
                addresses = CurrentSensorDrawing.ChildAddresses;
            }
            else {
                addresses = Site.RootDrawing.DescendantAddresses;
            }

            // Update grouped addresses
            GroupedAddresses = addresses
                .OrderBy(addr => addr.Name)
                .Select(addr => new AddressListItem(addr))
                .GroupBy(addr => addr.Address.System)
                .OrderBy(group => group.Key)
                .Select(group => new StringAddressGrouping(group))
                .ToArray();
            // The regroup creates new items, so visibility has to be recomputed for them.
            UpdateVisibility();
            OnPropertyChanged(nameof(GroupedAddresses));
        }

        /// <summary>
        /// Returning true lets navigation leave the page. Otherwise the view moves up to the parent
        /// drawing and navigation is blocked. From Root &gt; Floor &gt; Room, back goes to Floor,
        /// then Root, then leaves.
        /// </summary>
        public bool CanNavigate(NavigationParameters parameters) {
            if (parameters.NavToRoot() || parameters.GetNavigationMode() == NavigationMode.New || !CurrentSensorDrawing.HasParent) {
                if (parameters.NavToRoot()) {
                    DoNavigateToDrawing(Site.RootDrawing);
                }

                return true;
            }

            DoNavigateToDrawing(CurrentSensorDrawing.Parent);
            return false;
        }

        /// <summary>
        /// Reselecting the same drawing returns early, and a null drawing falls back to the root.
        /// </summary>
        private void DoNavigateToDrawing(Drawing drawing) {
            if (CurrentSensorDrawing == drawing) {
                return;
            }

            CurrentSensorDrawing = drawing ?? Site.RootDrawing;
            CreateGroups();
        }

        private void DoToggleView() {
            // The flag's callback updates only the icon, so the regroup for the new address source
            // happens here.
            IsFlatList = !IsFlatList;
            CreateGroups();
        }

        /// <summary>
        /// Works on the parent's CurrentDrawing, not CurrentSensorDrawing. It excludes the listed
        /// device types and applies the same filter and search as the list.
        /// </summary>
        private async Task DoSyncSensors() {
            if (!Parent.CurrentDrawing.HasParent) {
                // With no message service registered, the alert is skipped silently.
                DependencyService.Get<IMessageService>()?.LongAlert(I18n.AddressesSyncNoDrawing);
                return;
            }

            string[] addresses = Parent.CurrentDrawing.ChildAddresses
                .Where(a => !a.IsType(DeviceType.Unknown, DeviceType.Area, DeviceType.GWP, DeviceType.ZigbeeArea))
                .Where(FilterAddress)
                .Select(a => a.ID)
                .ToArray();

            (bool ok, string count) = await Site.SyncAddresses(addresses);

            // The count returned by SyncAddresses is inserted into the success message.
            DependencyService.Get<IMessageService>()?.LongAlert(ok ? string.Format(I18n.AddressesSyncDone, count) : I18n.error_server_error);
        }

        private async Task DoShowAddress(object param) {
            // Parameters that are not AddressListItem are ignored.
            if (param is AddressListItem item) {
                await PushAddress(item.Address);
            }
        }

        private static void IsFilterActiveChanged(BindableObject obj, object old_value, object new_value) {
            SiteAddressList list = (SiteAddressList)obj;
            list.UpdateVisibility();
            list.OnPropertyChanged(nameof(FilterIconType));
        }

        private static void IsFlatListChanged(BindableObject obj, object old_value, object new_value) {
            SiteAddressList list = (SiteAddressList)obj;
            list.OnPropertyChanged(nameof(SensorViewIcon));
        }
        /// <summary>
        /// The search text changes only visibility; groups are not rebuilt.
        /// </summary>
        private static void SearchTextChanged(BindableObject obj, object old_value, object new_value) {
            ((SiteAddressList)obj).UpdateVisibility();
        }

        private void UpdateVisibility() {
            foreach (StringAddressGrouping group in GroupedAddresses) {
                foreach (AddressListItem item in group) {
                    item.IsVisible = FilterAddress(item.Address);
                }

                // For example, a group of 3 items with 1 normal address shows VisibleCount 2 when
                // the filter is active.
                group.VisibleCount = group.Count(item => item.IsVisible);
            }
        }

        /// <summary>
        /// The active filter hides normal addresses first. A search that is not blank is trimmed
        /// and matched case-insensitively against the name or the localized status, so " Alarm "
        /// matches the status "Alarm active". A blank search keeps everything that passed the
        /// filter.
        /// </summary>
        private bool FilterAddress(Address address) {
            if (IsFilterActive && address.IsNormal) {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(SearchText)) {
                string search = SearchText.Trim().ToLowerInvariant();
                bool name = address.Name.ToLowerInvariant().Contains(search);
                bool state = address.CombinedStatusText.Localized.ToLowerInvariant().Contains(search);
                return name || state;
            }

            return true;
        }
    }
}
