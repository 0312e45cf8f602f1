/*
 * Code-behind for a compiled XAML page whose only own logic is loading its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using QuadaRio;
using QuadaRio.ViewModels.Settings.Zone;

namespace QuadaRio.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneDetectorSelectionPage : X2ContentPage
    {
        public ZoneDetectorSelectionPage()
        {
            // Generated from the XAML; named elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
