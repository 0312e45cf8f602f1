/*
 * PickerDialog subclass whose content is defined in XAML, compiled ahead of time rather than
 * parsed at runtime.
 */
using QuadaRio.Controls;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZoneAddDetectorsDialog : PickerDialog
    {
        public ZoneAddDetectorsDialog()
        {
            // Builds the layout declared in XAML; named elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
