/*
 * Builds the page from its XAML and, on the first appearance where the view model holds site
 * structures, passes them once to the shared tree utility for parsing.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.ViewModels.Settings.Site;
using QuadaRio.ViewModels.Settings.Zone;
using QuadaRio.ViewModels.Settings;
using QuadaRio.Views.Settings.Zone;
using QuadaRio.Utils;

namespace QuadaRio.Views.Settings.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteSettingsView : X2ContentPage
    {
        /// <summary>
        /// Stays false while SiteStructures is null, so parsing waits for a later appearance that
        /// has data; once set, every later appearance of this instance skips it.
        /// </summary>
        private Boolean hasBeenParsed = false;

        public SiteSettingsView()
        {
            InitializeComponent();
        }

        public override void OnViewIsAppearing(Object sender, EventArgs args)
        {
            // Parse the structure list
            if (Vm.SiteStructures != null && !this.hasBeenParsed)
            {
                TreeSiteUtils.Instance.ParseSiteStructureData(Vm.SiteStructures, true);
                this.hasBeenParsed = true;
            }
        }
    }
}
