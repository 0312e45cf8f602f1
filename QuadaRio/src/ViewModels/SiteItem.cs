using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;

namespace QuadaRio.ViewModels
{
    /// <summary>
    /// One site in the main menu: its status from the site's counts, and picking it (or one of
    /// its drawings).
    /// </summary>
    public class SiteItem : BindableObject, IDisposable
    {
        public SiteItem(MainViewModel parent, Site site)
        {
            Parent = parent;
            Site = site;
            SelectCommand = new AsyncCommand(DoSelect);
            SiteInfoLine = new LocalizedString(CreateInfoLine);
            Site.PropertyChanged += Site_PropertyChanged;
        }

        public MainViewModel Parent { get; }

        public Site Site { get; }

        /// <summary>
        /// "Alarm", "Fault", "Disabled" or "Ok", in that precedence.
        /// </summary>
        public string SiteStatus => Site.AlarmCount > 0 ? "Alarm" : Site.FaultCount > 0 ? "Fault" : Site.DisabledCount > 0 ? "Disabled" : "Ok";

        public LocalizedString SiteInfoLine { get; }

        /// <summary>
        /// Parameter: null for the site itself, or a Drawing of the site to show.
        /// </summary>
        public AsyncCommand SelectCommand { get; }

        private string CreateInfoLine()
        {
            var parts = new List<string>();
            if (Site.AlarmCount > 0)
                parts.Add(Site.AlarmCount.FormatZeroOneMany(I18n.AlarmCount));
            if (Site.FaultCount > 0)
                parts.Add(Site.FaultCount.FormatZeroOneMany(I18n.FaultCount));
            if (Site.DisabledCount > 0)
                parts.Add(Site.DisabledCount.FormatZeroOneMany(I18n.DisabledCount));
            return string.Join(", ", parts);
        }

        private async Task DoSelect(object parameter)
        {
            MainViewModel.HideMainDrawer();
            await Parent.Ctx.ChangeSite(Site);
            if (Parent.CurrentSiteViewModel?.Site == Site)
            {
                Parent.CurrentSiteViewModel.CurrentDrawing = parameter as Drawing;
            }
        }

        private void Site_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SiteStatus));
            OnPropertyChanged(nameof(SiteInfoLine));
        }

        public void Dispose()
        {
            Site.PropertyChanged -= Site_PropertyChanged;
        }
    }
}
