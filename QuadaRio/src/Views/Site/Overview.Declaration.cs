using Microsoft.AppCenter.Crashes;

using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using QuadaRio.Models;
using QuadaRio.Services;

using QuadaRio.Model;
using QuadaRio.ViewModels.SiteVM;

namespace QuadaRio.Views.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Overview : ContentView
    {
    }
}
