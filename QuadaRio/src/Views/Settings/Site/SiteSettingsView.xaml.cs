/*
 * Code-behind for a page whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteSettingsView : X2ContentPage
    {
        public SiteSettingsView()
        {
            // Builds the XAML-declared elements, so it must run before code touches them.
            InitializeComponent();
        }
    }
}
