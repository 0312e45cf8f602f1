/*
 * Code-behind for a page whose layout is declared in XAML and compiled at build time.
 */
using QuadaRio.ViewModels.Settings.Zone;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.Zone
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneListOutputsPage : X2ContentPage
    {
        public ZoneListOutputsPage()
        {
            // Builds the controls declared in the XAML, so named elements are null until this call
            // runs.
            InitializeComponent();
        }
    }
}
