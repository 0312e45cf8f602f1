/*
 * A page whose layout comes from compiled XAML, adding nothing beyond building it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.Site {
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class AddressImportView : X2ContentPage {
        public AddressImportView() {
            // Builds the controls declared in the page's XAML markup.
            InitializeComponent();
        }
    }
}
