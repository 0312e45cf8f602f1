/*
 * Code-behind for a compiled XAML dialog that loads its markup, then sets ShowButtons to false.
 */
using QuadaRio.ViewModels.Settings.Site;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteUserDialog
    {
        public SiteUserDialog() {
            InitializeComponent();
            // Set after InitializeComponent, so any ShowButtons value from the markup is
            // overridden.
            ShowButtons = false;
        }
    }
}
