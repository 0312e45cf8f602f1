/*
 * Builds a modal dialog from compiled XAML, with no cancel button and a width of 600.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Main
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FileListDialog : Controls.ModalDialog
    {
        public FileListDialog() : base()
        {
            InitializeComponent();
            // These are set after InitializeComponent, so they override any values the XAML
            // assigns.
            ShowCancelButton = false;
            ModalWidth = 600;
        }
    }
}
