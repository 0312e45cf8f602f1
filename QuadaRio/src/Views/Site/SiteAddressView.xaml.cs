/*
 * Compiles the page's XAML ahead of time, and Destroy disposes MapDisplay when it is set, skipping
 * a null one.
 */
using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Utils.Navigation;
using QuadaRio.ViewModels;
using QuadaRio.ViewModels.SiteVM;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteAddressView : X2ContentPage, IDestructible
    {
        public void Destroy()
        {
            MapDisplay?.Dispose();
        }
    }
}
