/*
 * Xamarin.Forms content view built entirely from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Energy : ContentView {
		public Energy() {
			// Creates the XAML-declared elements, so named elements exist only afterwards.
			InitializeComponent();
		}
	}
}
