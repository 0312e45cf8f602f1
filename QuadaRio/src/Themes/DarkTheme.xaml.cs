/*
 * Code-behind for a compiled XAML resource dictionary that fills itself from its markup when
 * constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Themes
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DarkTheme : global::Xamarin.Forms.ResourceDictionary
	{
		public DarkTheme()
		{
			// Loads the resources declared in the XAML; without this call the dictionary stays
			// empty.
			InitializeComponent();
		}
	}
}
