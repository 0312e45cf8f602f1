/*
 * Code-behind for a compiled XAML page that adds no logic beyond building its controls.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using QuadaRio.Model;
using QuadaRio.ViewModels.Settings.Site;
using QuadaRio.Resources;
using QuadaRio.Controls;

namespace QuadaRio.Views.Settings.Site
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteCodePage : X2ContentPage
    {
		public SiteCodePage ()
		{
			// Named XAML elements are null until this call creates them.
			InitializeComponent ();
		}
	}
}
