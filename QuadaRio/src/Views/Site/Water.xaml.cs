/*
 * Code-behind that only loads this content view's compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Water : ContentView
	{
		public Water()
		{
			InitializeComponent();
		}
	}
}
