/*
 * Code-behind for an address list page: it loads the XAML layout and flips an address item's
 * selection when an element bound to that item is tapped.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using QuadaRio.ViewModels.Settings.Site;

namespace QuadaRio.Views.Settings.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressListView : X2ContentPage
	{
		public AddressListView ()
		{
			InitializeComponent ();
		}

        #region Callbacks
        private void Item_Tapped(object sender, EventArgs e)
        {
            // Any sender that is not a BindableObject, or whose binding context is not an
            // AddressItem, yields null, so the tap is ignored.
            AddressItem item = (sender as BindableObject)?.BindingContext as AddressItem;

            if (item != null)
            {
                item.IsSelected = !item.IsSelected;
            }
        }
        #endregion
    }
}
