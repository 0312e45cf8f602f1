/*
 * Code-behind for a XAML page derived from X2ContentPage, with its markup compiled at build time.
 */
using QuadaRio.ViewModels.Settings.Customer;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.Customer
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomerListView : X2ContentPage
    {
        #region Constructors

        public CustomerListView()
        {
            // Builds the page from its XAML; named elements are only usable after this call.
            InitializeComponent();
        }

        #endregion
    }
}
