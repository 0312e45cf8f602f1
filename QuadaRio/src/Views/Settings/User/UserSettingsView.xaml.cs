using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.User
{
    /// <summary>
    /// Settings View Page
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserSettingsView : X2ContentPage
    {
        /// <summary>
        /// Initialize new instance of the <see cref="UserSettingsView"/> class
        /// </summary>
        public UserSettingsView()
        {
            // Builds the compiled XAML layout, whose bindings are checked against
            // UserSettingsViewModel at build time.
            InitializeComponent();
        }
    }
}
