/*
 * Collects a new site's name, description and location through change handlers that trim input.
 * Save is enabled only while the trimmed name has at least three characters. Saving creates the
 * site through the current user, leaves this page, and opens the settings for the new site.
 */
using System;
using System.Threading.Tasks;
using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.Settings.Site
{
    [AssociatedView(typeof(Views.Settings.Site.NewSiteView))]
    public class NewSiteViewModel : BaseViewModel
    {
        public string Name { get; private set; } = "New Site";
        public string Description { get; private set; } = "";
        public string Location { get; private set; } = "";

        public NewSiteViewModel(Context ctx) : base(ctx)
        {
            // The default name passes this check, so Save starts enabled. Input "  ab " trims to
            // "ab", length 2, and disables it.
            Save = new AsyncCommand(DoSave, () => Name != null && Name.Length >= 3);
        }

        public AsyncCommand Save { get; }

        public void SetName(object sender, string value)
        {
            // Only the name affects Save, so only this setter re-checks the command.
            Name = value.Trim();
            OnPropertyChanged(nameof(Name));
            Save.ChangeCanExecute();
        }

        public void SetDescription(object sender, string value)
        {
            Description = value.Trim();
            OnPropertyChanged(nameof(Description));
        }

        public void SetLocation(object sender, string value)
        {
            Location = value.Trim();
            OnPropertyChanged(nameof(Location));
        }

        private async Task DoSave()
        {
            var site = await Ctx.User.CreateSite(Name, Description, Location);
            // This page is popped first, so the settings page takes its place rather than stacking
            // above it.
            await Ctx.Pop(true);
            await Ctx.Push(new SiteSettingsViewModel(Ctx, site), false);
        }
    }
}
