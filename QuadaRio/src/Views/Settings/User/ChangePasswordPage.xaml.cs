/*
 * Code-behind for a password-change page, whose cancel handler returns to the previous page by
 * popping this one off the navigation stack.
 */
using QuadaRio.Settings;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;



namespace QuadaRio.Views.Settings.User

{

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChangePasswordPage : X2ContentPage

	{
        public ChangePasswordPage()
        {
            // Builds the view defined in XAML; elements named there stay unset until this runs.
            InitializeComponent();
        }

        private void CancelButton_Clicked(object sender, System.EventArgs e)
        {
            // 変更キャンセル、ダイアログを閉じる
            Navigation.PopAsync();
        }
    }
}
