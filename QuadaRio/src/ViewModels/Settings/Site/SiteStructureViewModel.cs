/*
 * Tracks which drawing of the site's tree is active, falling back to the root, and derives every
 * page value from it: child drawings and addresses, the address count, and whether addresses can
 * be removed or the drawing deleted. Commands change drawings through the Site and then call Done,
 * which closes the dialog if it is open and raises a change for all properties. Because the site's
 * data can reload, the active drawing is looked up again by ID whenever a change is signaled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using QuadaRio.API;
using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Settings.Site;

namespace QuadaRio.ViewModels.Settings.Site
{
    /// <summary>
    /// Walks a site's drawing tree. The active drawing is edited in SiteDrawingDialog: name,
    /// display type, new child drawings, its addresses, and deletion once it is empty.
    /// </summary>
    [AssociatedView(typeof(SiteStructureView))]
    public class SiteStructureViewModel : BaseViewModel<Model.Site>
    {
        /// <summary>
        /// Null means the root; this reference is refreshed by OnChangeSignaled.
        /// </summary>
        private Drawing _activeDrawing;
        /// <summary>
        /// Set only while DoEditDrawing awaits the dialog, which is how Done reaches it to close
        /// it.
        /// </summary>
        private SiteDrawingDialog _dialog;

        public Model.Site Site => Model;

        /// <summary>
        /// The root drawing until another is selected.
        /// </summary>
        public Drawing ActiveDrawing => _activeDrawing ?? Site.RootDrawing;

        public IEnumerable<Drawing> ChildDrawings => ActiveDrawing?.Children ?? Enumerable.Empty<Drawing>();
        public IEnumerable<Address> ChildAddresses => ActiveDrawing?.ChildAddresses ?? Enumerable.Empty<Address>();

        /// <summary>
        /// Counts all addresses below the drawing, not only its direct ones, and gives 0 when there
        /// is no drawing.
        /// </summary>
        public string ActiveDrawingUnitText =>
            $"{I18n.Addresses}: {ActiveDrawing?.DescendantAddresses.Count() ?? 0}";

        public bool HasParent => ActiveDrawing?.HasParent ?? false;
        /// <summary>
        /// The root has no parent and never offers removal, since removed addresses go back to the
        /// root.
        /// </summary>
        public bool CanRemoveAddresses => HasParent && ChildAddresses.Any();
        /// <summary>
        /// HasParent is false for a null drawing and is tested first, so ActiveDrawing is non-null
        /// by the time HasChildren is read.
        /// </summary>
        public bool MayDeleteDrawing => HasParent && !ActiveDrawing.HasChildren && !ChildAddresses.Any();

        /// <summary>
        /// The translation key is built from the enum name, with the plain name as the fallback
        /// text.
        /// </summary>
        public string DisplayTypeExplanation => ActiveDrawing == null ? "" :
            App.TranslateCode($"DisplayType_{ActiveDrawing.DisplayType}", ActiveDrawing.DisplayType.ToString());

        public string DeleteDrawingExplanation => MayDeleteDrawing
            ? $"{I18n.DrawingDelete} {ActiveDrawing.Name}"
            : I18n.DrawingDeleteRequirement;

        public AsyncCommand SelectDrawing { get; }
        public AsyncCommand EditDrawing { get; }
        public AsyncCommand SetDisplay { get; }
        public AsyncCommand CreateDrawing { get; }
        public AsyncCommand AddAddresses { get; }
        public AsyncCommand RemoveAddresses { get; }
        public AsyncCommand DeleteDrawing { get; }

        public SiteStructureViewModel(Context ctx, Model.Site site) : base(ctx, site)
        {
            // Kept by the site's settings, which dispose it.
            DisposeOnNavigation = false;

            // Selection is synchronous, and a parameter that is not a Drawing is ignored.
            SelectDrawing = new AsyncCommand(param =>
            {
                if (param is Drawing drawing)
                    Select(drawing);
                return Task.CompletedTask;
            });
            EditDrawing = new AsyncCommand(DoEditDrawing);
            SetDisplay = new AsyncCommand(DoSetDisplay);
            CreateDrawing = new AsyncCommand(DoCreateDrawing);
            AddAddresses = new AsyncCommand(DoAddAddresses);
            RemoveAddresses = new AsyncCommand(DoRemoveAddresses);
            DeleteDrawing = new AsyncCommand(DoDeleteDrawing);
        }

        public override Task AfterNavigationAsync()
        {
            // Not awaited, so navigation finishes first.
            Site.UpdateAddresses.Execute();
            return base.AfterNavigationAsync();
        }

        private void Select(Drawing drawing)
        {
            _activeDrawing = drawing;
            // Every derived property depends on the active drawing, so a null name refreshes them
            // all.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// The active drawing is looked up again by ID, since a reload may replace it or delete it.
        /// </summary>
        public override void OnChangeSignaled(object source, string[] changes)
        {
            if (_activeDrawing != null)
                _activeDrawing = Site.FindDrawing(_activeDrawing.ID);
            base.OnChangeSignaled(source, changes);
        }

        private async Task DoEditDrawing()
        {
            _dialog = new SiteDrawingDialog { BindingContext = this };
            await _dialog.ShowDialogAsync();
            _dialog = null;
        }

        /// <summary>
        /// Ends an edit: closes the dialog and refreshes the page.
        /// </summary>
        private void Done()
        {
            _dialog?.Cancel();
            OnPropertyChanged(null);
        }

        public async Task SetDrawingName(object sender, string value)
        {
            // A blank name is ignored, and the old name stays.
            if (string.IsNullOrWhiteSpace(value))
                return;
            await Site.ConfigDrawing(ActiveDrawing, name: value.Trim());
            // Unlike the other edits, this refreshes without Done, so the dialog stays open.
            OnPropertyChanged(null);
        }

        private async Task DoSetDisplay()
        {
            var options = Enum.GetValues(typeof(DrawingDisplayType)).Cast<DrawingDisplayType>().ToList();
            var texts = options.Select(type => App.TranslateCode($"DisplayType_{type}", type.ToString())).ToList();
            var choice = await Application.Current.MainPage.DisplayActionSheet(I18n.DrawingDisplayType, I18n.Cancel, null, texts.ToArray());
            // The choice is mapped back by its text, which relies on options and texts being in
            // the same order; any text not in the list, such as cancel, gives -1.
            var index = texts.IndexOf(choice);
            if (index < 0)
                return;

            var type = options[index];
            FileResult image = null;
            if (type == DrawingDisplayType.IMAGE)
            {
                // An image display needs a file, so cancelling the picker cancels the whole
                // change.
                image = await FilePicker.PickAsync(new PickOptions { PickerTitle = I18n.DrawingDisplayType });
                if (image == null)
                    return;
            }

            // A map drawing is placed at the site's coordinates.
            await Site.ConfigDrawing(ActiveDrawing, displayType: type, imageFile: image,
                position: type == DrawingDisplayType.MAP ? Site.Coordinates : null);
            Done();
        }

        private async Task DoCreateDrawing()
        {
            var name = await Application.Current.MainPage.DisplayPromptAsync(I18n.DrawingAddNew, I18n.Name + ":",
                I18n.OK, I18n.Cancel);
            if (string.IsNullOrWhiteSpace(name))
                return;

            // The new child becomes the active drawing, so the page reopens on it.
            _activeDrawing = await Site.CreateDrawing(name.Trim(), ActiveDrawing);
            Done();
        }

        private async Task DoAddAddresses()
        {
            var target = ActiveDrawing;
            // Only addresses not already on the target are offered; target is captured first, so
            // the moves go to this drawing even if the active one changes meanwhile.
            var selected = await PickAddresses(I18n.DrawingAddAddresses,
                Site.Addresses.Where(address => address.Drawing != target));
            if (selected == null)
                return;

            // All moves run concurrently, and Done waits for every one of them.
            await Task.WhenAll(selected.Select(address => address.ChangeDrawing(target)));
            Done();
        }

        private async Task DoRemoveAddresses()
        {
            // Copied to a list so the offered set is fixed before the dialog opens.
            var selected = await PickAddresses(I18n.DrawingRemoveAddresses, ChildAddresses.ToList());
            if (selected == null)
                return;

            // Removed addresses go back to the root drawing.
            await Task.WhenAll(selected.Select(address => address.ChangeDrawing(Site.RootDrawing)));
            Done();
        }

        private Task<List<Address>> PickAddresses(string title, IEnumerable<Address> addresses)
        {
            // Options are sorted by name, and the search is a case-insensitive substring match on
            // the name.
            return new PickerDialog
            {
                Title = title,
                Options = addresses.OrderBy(address => address.Name)
                    .Select(address => new PickerOption { Key = address, Display = address.Name }).ToList(),
                SearchFilterFunction = (obj, text) =>
                    (obj as Address)?.Name.ToLowerInvariant().Contains(text.ToLowerInvariant()) ?? false
            }.ShowMultiDialogAsync<Address>();
        }

        private async Task DoDeleteDrawing()
        {
            // Checked again here, so a call made while the drawing is the root or still has
            // children or addresses does nothing.
            if (!MayDeleteDrawing)
                return;

            var drawing = ActiveDrawing;
            var delete = await Application.Current.MainPage.DisplayAlert(I18n.DrawingDelete,
                $"{I18n.DrawingDelete} \"{drawing.Name}\"?", I18n.Delete, I18n.Cancel);
            if (!delete)
                return;

            // The parent is read before deletion and then becomes active, so the page stays in the
            // same branch of the tree.
            var parent = drawing.Parent;
            await Site.DeleteDrawing(drawing);
            _activeDrawing = parent;
            Done();
        }
    }
}
