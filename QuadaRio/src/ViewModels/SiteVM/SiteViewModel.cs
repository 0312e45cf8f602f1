using System.Threading.Tasks;
using System.Windows.Input;
using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.SiteVM
{
    /// <summary>
    /// The shown site: the view models of its tabs and pushed pages, and the drawing they look at.
    /// Kept by MainViewModel until another site is picked, which disposes it.
    /// </summary>
    public class SiteViewModel : BaseViewModel<Site>
    {
        public Site Site => Model;

        public SiteOverviewViewModel Overview { get; }
        public SiteClimateViewModel Climate { get; }
        public SiteAddressList Addresses { get; }
        public SiteHistoryList History { get; }
        public ActionListViewModel Actions { get; }

        public ICommand NavigateToAddress { get; }
        public AsyncCommand ShowAddresses { get; }
        public AsyncCommand ShowHistory { get; }
        public AsyncCommand ShowActions { get; }

        private Drawing _currentDrawing;
        private bool disposed;

        /// <summary>
        /// The drawing the site tabs summarise. Null, the default, means the root drawing.
        /// </summary>
        public Drawing CurrentDrawing
        {
            get => _currentDrawing ?? Site.RootDrawing;
            set
            {
                if (value == _currentDrawing)
                    return;
                _currentDrawing = value;
                OnPropertyChanged(nameof(CurrentDrawing));
                OnPropertyChanged(nameof(CurrentDrawingIndicatorString));
                Climate?.UpdateValues();
            }
        }

        /// <summary>
        /// Appended to titles: empty at the root, otherwise e.g. "(Hall A, Floor 1)".
        /// </summary>
        public string CurrentDrawingIndicatorString =>
            CurrentDrawing?.HasParent == true ? $"({CurrentDrawing.FullNameNoRoot})" : "";

        public SiteViewModel(Context ctx, Site site) : base(ctx, site)
        {
            NavigateToAddress = new AsyncCommand(param => param is Address address ? PushAddress(address) : Task.CompletedTask);

            Overview = new SiteOverviewViewModel(this, site);
            Climate = new SiteClimateViewModel(this, site);
            Addresses = new SiteAddressList(this);
            History = new SiteHistoryList(ctx, site);
            Actions = new ActionListViewModel(ctx, site);

            ShowAddresses = new AsyncCommand(() => Ctx.Push(Addresses));
            ShowHistory = new AsyncCommand(() => Ctx.Push(History));
            ShowActions = new AsyncCommand(() => Ctx.Push(Actions));
        }

        /// <summary>
        /// Loads what the tabs show: addresses first, since stats are matched to them, then stats,
        /// history and the alarm actions the overview asks for. An address asked for before the
        /// site was picked (App.GoToAddress) opens once the addresses are in.
        /// </summary>
        public override async Task AfterNavigationAsync()
        {
            await Site.UpdateAddresses.ExecuteAsync();
            // Disposed meanwhile (signed out, another site picked): the site's loading stops here.
            if (disposed)
                return;
            await Task.WhenAll(Site.UpdateStats.ExecuteAsync(), Site.UpdateHistory.ExecuteAsync(), Site.UpdateActionsAndReceivers.ExecuteAsync());

            var addressId = App.GoToAddress;
            // Only an address of this site is taken, and only by the running app: one asked for
            // while another site is being picked (this one still loading), or by an alarm that
            // started the app anew, is left for that site's page.
            var address = addressId == null || Ctx != App.Current.Context ? null : Site.FindAddress(addressId);
            if (address != null)
            {
                App.GoToAddress = null;
                await PushAddress(address);
            }
        }

        public override void Dispose()
        {
            disposed = true;
            Overview.Dispose();
            Climate.Dispose();
            Addresses.Dispose();
            History.Dispose();
            Actions.Dispose();
            base.Dispose();
        }
    }
}
