/*
 * Code-behind for a XAML-compiled page; its constructor only loads the markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ForgotPasswordView : X2ContentPage
	{
		public ForgotPasswordView()
		{
			// Builds the controls declared in the XAML; named elements are null until then.
			InitializeComponent();
		}
	}
}
