using Xamarin.Forms;

namespace QuadaRio.Themes
{
	public partial class DarkTheme : global::Xamarin.Forms.ResourceDictionary
	{
		public DarkTheme()
		{
			// Loads the XAML colours; skipping it leaves this dictionary empty.
			InitializeComponent();
		}
	}
}
