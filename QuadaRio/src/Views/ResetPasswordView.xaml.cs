/*
 * Code-behind for a XAML page compiled at build time, which only loads its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResetPasswordView : X2ContentPage
    {
        public ResetPasswordView()
        {
            // Builds the XAML-declared controls, which are null until this runs.
            InitializeComponent();
        }
    }
}
