using QuadaRio.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressView : X2ContentPage
    {
    }
}
