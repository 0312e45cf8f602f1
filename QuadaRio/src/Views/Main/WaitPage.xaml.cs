/*
 * Code-behind that only builds this page's compiled XAML layout when constructed.
 */
using QuadaRio.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Main
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitPage : X2ContentPage
    {
        public WaitPage()
        {
            // Builds the XAML-declared elements, which must exist before the page is used.
            InitializeComponent();
        }
    }
}
