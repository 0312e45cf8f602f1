/*
 * Loads the page's XAML, then gives the drawing layout and the address list their item and header
 * templates, which are built in code.
 */
using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.Utils.Navigation;
using QuadaRio.ViewModels.SiteVM;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site
{
    public partial class SiteAddressView : X2ContentPage, IDestructible
    {

        public SiteAddressView()
        {
            InitializeComponent();
            // These assignments must follow InitializeComponent, because DrawingChildren and
            // AddressList are only created there.
            BindableLayout.SetItemTemplate(DrawingChildren, CreateDrawingItemTemplate());
            AddressList.HeaderTemplate = CreateAddressGroupHeaderTemplate();
            AddressList.ItemTemplate = CreateAddressItemTemplate();
        }
    }
}
