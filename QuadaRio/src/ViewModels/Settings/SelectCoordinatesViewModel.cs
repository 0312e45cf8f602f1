using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms.Maps;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.Settings
{
    /// <summary>
    /// Picks a site's coordinates on a map: the view keeps LatLngValue at the map centre, a search
    /// moves the map to the place found, and SaveCoordinates stores the centre on the site.
    /// </summary>
    [AssociatedView(typeof(Views.Settings.SelectCoordinatesView))]
    public class SelectCoordinatesViewModel : BaseViewModel<Model.Site>
    {
        private Location _searchLocation;

        public SelectCoordinatesViewModel(Context ctx, Model.Site site) : base(ctx, site)
        {
            LatLngValue = site.Coordinates ?? default(Position);
            AddressSearch = new AsyncCommand(param => DoAddressSearch(param as string));
            SaveCoordinates = new AsyncCommand(DoSaveCoordinates);
        }

        public Model.Site Site => Model;

        /// <summary>
        /// The chosen point; 0,0 means none yet.
        /// </summary>
        public Position LatLngValue { get; set; }

        /// <summary>
        /// The place the last search found; the view moves the map there.
        /// </summary>
        public Location SearchLocation
        {
            get => _searchLocation;
            private set
            {
                _searchLocation = value;
                OnPropertyChanged(nameof(SearchLocation));
            }
        }

        public AsyncCommand AddressSearch { get; }
        public AsyncCommand SaveCoordinates { get; }

        private async Task DoAddressSearch(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            var location = (await Geocoding.GetLocationsAsync(text.Trim()))?.FirstOrDefault();
            if (location == null)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(I18n.Search, I18n.LocationNotFound, I18n.OK);
                return;
            }

            SearchLocation = location;
        }

        private async Task DoSaveCoordinates()
        {
            await Site.ChangeCoordinates(LatLngValue);
            await Ctx.Pop(true);
        }
    }
}
