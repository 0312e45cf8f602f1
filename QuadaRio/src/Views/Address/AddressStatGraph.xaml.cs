/*
 * Code-behind for a compiled XAML view whose constructor only loads its markup.
 */
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Address {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class AddressStatGraph : ContentView {
    public AddressStatGraph() {
      // Builds the elements declared in XAML; without it the view stays empty.
      InitializeComponent();
    }
  }
}
