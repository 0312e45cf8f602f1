/*
 * Lists a site's zones and opens zone settings, either for a tapped zone or for a new zone created
 * from a name the user types. After each navigation to the list it starts an update of the user's
 * alarm centrals.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Views.Parts;
using QuadaRio.Views.Settings;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.Settings.Zone
{
    [AssociatedView(typeof(ZoneListView))]
    public class ZoneListViewModel : BaseViewModel<Model.Site>
    {
        #region Properties

        public Model.Site Site => Model;
        public AsyncCommand ShowZoneSettings { get; }
        public AsyncCommand CreateZone { get; }

        #endregion

        #region Constructor

        public ZoneListViewModel(Context ctx, Model.Site model)
            : base(ctx, model)
        {
            DisposeOnNavigation = false;

            ShowZoneSettings = new AsyncCommand(DoShowZoneSettings);
            CreateZone = new AsyncCommand(DoCreateZone);
        }

        #endregion

        #region Lifecycle

        public override Task AfterNavigationAsync()
        {
            // Starts the update without awaiting it, so navigation does not wait for it to finish.
            Ctx.User.UpdateAlarmCentrals.Execute();

            return base.AfterNavigationAsync();
        }

        #endregion

        #region Command implementations

        async Task DoShowZoneSettings(object param)
        {
            // Any parameter that is not a zone is ignored.
            if (param is Model.Zone zone)
            {
                await Push<ZoneSettingsViewModel, Model.Zone>(zone);
            }
        }

        async Task DoCreateZone()
        {
            var name = await App.Current.MainPage.DisplayPromptAsync(
                I18n.ZoneCreate, I18n.Name + ":", I18n.ZoneCreate, I18n.Cancel);

            // A blank name or Cancel creates nothing.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var zone = await Site.CreateZone(name);

            // The new zone's settings page opens at once.
            await DoShowZoneSettings(zone);
        }

        #endregion

    }
}
