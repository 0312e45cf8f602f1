/*
 * Code-behind for a XAML-compiled page whose constructor builds the controls declared in markup.
 */
using QuadaRio.ViewModels.Settings.Site;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.Site
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class NewSiteView : X2ContentPage
    {
		public NewSiteView()
		{
			// Creates the elements declared in this page's XAML.
			InitializeComponent();
		}
	}
}
