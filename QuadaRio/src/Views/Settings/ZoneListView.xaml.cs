/*
 * Code-behind for a settings page whose XAML markup is compiled at build time.
 */
namespace QuadaRio.Views.Settings
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneListView : X2ContentPage
    {
        public ZoneListView()
        {
            // Builds the controls declared in XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
