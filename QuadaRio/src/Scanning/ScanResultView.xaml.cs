/*
 * Code-behind for a page listing scan items: tapping an item toggles its attached edit view and
 * swaps its chevron glyph, the delete button passes the item to the view model's RemoveResult, and
 * the info button opens a dialog bound to that item. Each handler finds its item through the
 * sender's attached properties or binding context.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.Views;
using QuadaRio.Utils.Extensions;
using QuadaRio.Controls;

namespace QuadaRio.Scanning
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanResultView : X2ContentPage
    {
        #region Constructor

        public ScanResultView()
        {
            InitializeComponent();
        }

        #endregion

        #region Bindable properties

        /// <summary>
        /// These attached accessors let each list item carry its own chevron label and edit view,
        /// so one shared tap handler can act on the tapped row.
        /// </summary>
        public static Label GetChevronLabel(BindableObject obj) => (Label)obj.GetValue(ChevronLabelProperty);
        public static void SetChevronLabel(BindableObject obj, Label value) => obj.SetValue(ChevronLabelProperty, value);
        public static View GetEditStack(BindableObject element) => (View)element.GetValue(EditStackProperty);
        public static void SetEditStack(BindableObject element, View value) => element.SetValue(EditStackProperty, value);

        #endregion

        #region Private methods

        private void Item_Tapped(object sender, EventArgs e)
        {
            if (!(sender is BindableObject item))
                return;

            var chevronLabel = GetChevronLabel(item);
            var editStack = GetEditStack(item);

            // Items lacking either attached value are ignored instead of throwing.
            if (chevronLabel is null || editStack is null)
                return;

            editStack.IsVisible = !editStack.IsVisible;
            // The glyph is picked from the new visibility, keeping label and view in step.
            chevronLabel.Text = editStack.IsVisible ? "\uf077" : "\uf078";
        }

        private async void DeleteItemButton_Clicked(object sender, EventArgs e)
        {
            if (BindingContext is ScanResultViewModel vm)
            {
                var item = (sender as BindableObject)?.BindingContext as ScanItem;
                await vm.RemoveResult(item);
            }
        }

        private void ItemInfoButton_Clicked(object sender, EventArgs e)
        {
            var button = (sender as BindableObject);
            var item = button?.BindingContext as ScanItem;
            if (item != null)
            {
                // The dialog is rebound before showing so it displays the tapped item.
                InfoDialog.BindingContext = item;
                InfoDialog.ShowDialogAsync().FireAndForget();
            }
        }

        #endregion
    }
}
