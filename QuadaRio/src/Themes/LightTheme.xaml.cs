/*
 * Code-behind for a XAML resource dictionary whose markup is compiled at build time.
 */
using QuadaRio.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Themes {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class LightTheme : ResourceDictionary {
    public LightTheme() {
      // Loads the resources declared in the XAML; without it the dictionary stays empty.
      InitializeComponent();
    }
  }
}
