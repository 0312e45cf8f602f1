/*
 * Code-behind for a page compiled from XAML at build time, whose only logic is loading its markup
 * in the constructor.
 */
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.ViewModels.Settings.Zone;

namespace QuadaRio.Views.Settings.Zone
{
   [XamlCompilation(XamlCompilationOptions.Compile)]
   public partial class ZoneEditOutputPage : X2ContentPage
   {
      public ZoneEditOutputPage()
      {
         // Builds the controls declared in the paired XAML file; fields for named elements stay
         // null until this call runs.
         InitializeComponent();
      }
   }
}
