// Stand-in for Syncfusion.XForms.Themes.SyncfusionThemeDictionary: the resource dictionary that holds the
// Syncfusion theme choice (App.xaml merges a dictionary naming "SfChartTheme" into it).
using Xamarin.Forms;

namespace Syncfusion.XForms.Themes
{
    public class SyncfusionThemeDictionary : ResourceDictionary
    {
    }
}
