/*
 * Builds this page's content at runtime by parsing the XAML tied to its type and applying it to
 * this instance.
 */
using QuadaRio.News;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.Interface;

namespace QuadaRio.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneSettingsView : X2ContentPage
    {
        void __InitComponentRuntime()
        {
            // The type argument picks which embedded XAML is read.
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(global::QuadaRio.Views.Settings.ZoneSettingsView));
        }
    }
}
