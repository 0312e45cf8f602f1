/*
 * Gives this XAML-compiled page its parameterless constructor, which builds the markup-defined
 * layout.
 */
using QuadaRio.Resources;
using QuadaRio.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Scanning
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ScanResultView : X2ContentPage
	{
		public ScanResultView ()
		{
			// Must run first, so the XAML-declared elements exist before any use.
			InitializeComponent ();
		}
	}
}
