/*
 * Flyout page built from compiled XAML; its event handler closes the flyout pane each time it
 * runs.
 */
using QuadaRio.Views.Site;
using QuadaRio.ViewModels;
using QuadaRio.ViewModels.SiteVM;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
#pragma warning disable XLS0404

namespace QuadaRio.Views.Main
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainView : FlyoutPage
    {
        public MainView()
        {
            InitializeComponent();
        }

        void InnerViewModelChanged(object sender, System.EventArgs e)
        {
            // Setting IsPresented to false hides the flyout menu, leaving the detail page in view.
            IsPresented = false;
        }
    }
}
