/*
 * Code-behind for a XAML page compiled at build time, adding no logic beyond loading its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Settings.Site;

namespace QuadaRio.Views.Settings.Site {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SiteStructureView : X2ContentPage {
		public SiteStructureView() {
			// Named XAML elements stay null until this call builds them.
			InitializeComponent();
		}
	}
}
