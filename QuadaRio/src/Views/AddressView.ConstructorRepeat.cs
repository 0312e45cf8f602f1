/*
 * Builds the address page; its constructor does nothing but load the layout from its build-time
 * compiled XAML.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.ViewModels;

namespace QuadaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressView : X2ContentPage
    {
        public AddressView()
        {
            // Creates the XAML-declared elements, so named elements can't be used before this
            // call.
            InitializeComponent();
        }
    }
}
