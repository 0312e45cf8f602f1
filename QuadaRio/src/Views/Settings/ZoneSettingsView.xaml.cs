/*
 * Code-behind for a XAML view that is compiled at build time and only loads its markup.
 */
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneSettingsView : X2ContentPage
    {
        public ZoneSettingsView()
        {
            // Builds the controls defined in the XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
