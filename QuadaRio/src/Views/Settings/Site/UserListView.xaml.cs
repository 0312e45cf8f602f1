/*
 * Code-behind for a Xamarin.Forms page built on X2ContentPage, whose XAML is compiled at build
 * time.
 */
using QuadaRio.ViewModels.Settings.Site;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.Site {
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class UserListView: X2ContentPage {
        public UserListView():
        base()
        {
            // Builds the controls declared in the paired XAML markup and sets up the page's named
            // elements.
            InitializeComponent ();
        }
    }
    
}
