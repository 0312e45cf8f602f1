/*
 * Page whose XAML layout is compiled at build time and loaded by its constructor.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : X2ContentPage
    {
	    public AboutPage()
        {
            // Must run before any element declared in the XAML is used.
            InitializeComponent();                     
        }
    }
}
