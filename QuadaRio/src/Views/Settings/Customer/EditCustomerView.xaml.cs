/*
 * Code-behind for a page whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Microsoft.AppCenter.Crashes;

using FA = FontAwesome.FontAwesomeIcons;

namespace QuadaRio.Views.Settings.Customer
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditCustomerView : X2ContentPage
    {
        public EditCustomerView()
        {
            // Builds the controls declared in the page's XAML.
            InitializeComponent();
        }
    }
}
