/*
 * Code-behind for a settings page that loads its XAML and refuses new navigation while the current
 * user has no sites.
 */
using QuadaRio.Utils.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsView : X2ContentPage, IConfirmNavigation {

        public SettingsView() {
            InitializeComponent();
        }

        // IConfirmNavigation
        public bool CanNavigate(NavigationParameters parameters) {
            // Only New-mode navigation is checked; every other mode returns true.
            if (parameters.GetNavigationMode() == NavigationMode.New) {
                if (App.Current.Context.User.UserSites.Count == 0) {
                    return false;
                }
            }

            return true;
        }

    }
}
