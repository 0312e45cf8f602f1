/*
 * Code-behind for a XAML page, compiled at build time, whose constructor only builds the controls
 * its markup declares.
 */
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteList : X2ContentPage
    {
        public SiteList()
        {
            InitializeComponent();
        }
    }
}
