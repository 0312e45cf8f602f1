/*
 * A modal dialog whose layout is defined in XAML compiled at build time; the constructor only
 * loads that layout.
 */
using QuadaRio.Controls;
using QuadaRio.ViewModels.Settings.Site;
using QuadaRio.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteDrawingDialog : ModalDialog
    {
        public SiteDrawingDialog()
        {
            // Fields for named XAML elements stay null until this call builds the element tree.
            InitializeComponent();
        }
    }
}
