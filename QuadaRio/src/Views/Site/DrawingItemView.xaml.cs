/*
 * Code-behind for a Xamarin.Forms view whose XAML layout is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DrawingItemView : ContentView {

		public DrawingItemView() {
			// Loads the XAML-declared child controls; they do not exist before this call.
			this.InitializeComponent();
		}
	}
}
