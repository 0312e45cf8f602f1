/*
 * Code-behind for a XAML-compiled page whose constructor only loads its markup.
 */
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlarmActionView : X2ContentPage {
        public AlarmActionView() {
            // Must run first so that named XAML elements exist before use.
            InitializeComponent();
        }
    }
}
