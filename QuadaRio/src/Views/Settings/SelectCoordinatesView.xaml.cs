/*
 * Lets the user pick a coordinate by panning a map, and writes the map's visible-region center
 * back to the view model's LatLngValue whenever that region changes. Each time the page appears,
 * SetupMapView checks location permission and builds the map once, centered on a saved non-zero
 * position or a default center. It then either zooms to the saved position or moves to the
 * device's last known location and then its current one. The locationCts field is shared with
 * OnDisappearing so that leaving the page can cancel a pending location request, and Destroy drops
 * the map so a later appearance builds a new one.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.Utils.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using Location = Xamarin.Essentials.Location;
using Map = Xamarin.Forms.Maps.Map;

namespace QuadaRio.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectCoordinatesView : X2ContentPage, IDestructible
    {
        /// <summary>
        /// Attached property bound one-way; each new non-null Location recenters the map through
        /// SearchLocationPropertyChanged.
        /// </summary>
        public static readonly BindableProperty SearchLocationProperty =
            BindableProperty.CreateAttached("SearchLocation", typeof(Location), typeof(SelectCoordinatesView),
                                            null, BindingMode.OneWay,
                                            null, SearchLocationPropertyChanged);

        private QuadaRio.ViewModels.Settings.SelectCoordinatesViewModel ViewModel =>
            (QuadaRio.ViewModels.Settings.SelectCoordinatesViewModel)this.BindingContext;

        /// <summary>
        /// Exists only while SetupMapView awaits the current-location request; the finally block
        /// disposes and nulls it, so OnDisappearing finds null once no request is pending.
        /// </summary>
        private CancellationTokenSource locationCts;
        /// <summary>
        /// Created lazily by the first SetupMapView call and kept across appearances until Destroy
        /// clears it.
        /// </summary>
        private Map map;

        public static Location GetSearchLocation(BindableObject target)
        {
            return (Location)target.GetValue(SearchLocationProperty);
        }

        public static void SetSearchLocation(BindableObject target, Location value)
        {
            target.SetValue(SearchLocationProperty, value);
        }

        public SelectCoordinatesView()
        {
            this.InitializeComponent();
        }

        private async Task SetupMapView()
        {
            var hasLocationPermission = await Utils.Permission.Location.CheckAndRequestPermissionAsync(false) ==
                                        PermissionStatus.Granted;
            // Set only when the map is built in this call; on a later appearance with an existing
            // map it stays false, so the device-location branch runs instead of zooming to the
            // saved position.
            var hasSavedPosition = false;

            if (this.map == null)
            {
                var mapCenter = new Position(57.70862392069399, 11.971361915277821);

                // A saved position zooms to a 0.1 km radius; otherwise a 10 km radius around the
                // default center gives a wide view until the device location arrives.
                double radiusKm = 10;
                if (this.ViewModel != null)
                {
                    var savedPosition = this.ViewModel.LatLngValue;

                    //Fix a problem where old location value was stored in the database as 0,0
                    if (savedPosition.Latitude != 0 && savedPosition.Longitude != 0)
                    {
                        // Both coordinates must be non-zero, so a saved (0, 12.5) counts as
                        // unsaved and the default center is kept.
                        mapCenter = savedPosition;
                        radiusKm = 0.1;
                        hasSavedPosition = true;
                    }
                }

                this.map = new Map(MapSpan.FromCenterAndRadius(mapCenter, Distance.FromKilometers(radiusKm)))
                {
                    // The user marker is shown whenever permission is granted, except on UWP when
                    // a saved position exists.
                    IsShowingUser = hasLocationPermission && !(Device.RuntimePlatform == "UWP" && hasSavedPosition),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    MapType = MapType.Street
                };

                if (this.ViewModel != null)
                {
                    // Same non-zero test as above, so the previous-location pin appears exactly
                    // when the map was centered on the saved position.
                    if (this.ViewModel.LatLngValue.Latitude != 0)
                    {
                        if (this.ViewModel.LatLngValue.Longitude != 0)
                        {
                            this.map.Pins.Add(new Pin
                            {
                                Label = I18n.MapPreviousLocation, Type = PinType.Place,
                                Position = this.ViewModel.LatLngValue
                            });
                        }
                    }
                }

                // Every VisibleRegion change, including those caused by MoveToRegion below,
                // updates the view model's LatLngValue.
                this.map.PropertyChanged += this.OnMapPropertyChanged;
                // The proportional rectangle (0, 0, 1, 1) with AbsoluteLayoutFlags.All fills the
                // whole layout, and LowerChild places the map beneath the layout's other children.
                this.MapLayout.Children.Add(this.map, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
                this.MapLayout.LowerChild(this.map);
            }

            try
            {
                if (!hasSavedPosition && hasLocationPermission)
                {
                    var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
                    this.locationCts = new CancellationTokenSource();

                    // The cached last-known fix recenters the map quickly; the 10-second,
                    // medium-accuracy request then refines it, and a null result from either call
                    // leaves the map where it is.
                    this.SetMapCenter(await Geolocation.GetLastKnownLocationAsync());
                    this.SetMapCenter(await Geolocation.GetLocationAsync(request, this.locationCts.Token));
                }
                else if (hasSavedPosition)
                {
                    this.map.MoveToRegion(MapSpan.FromCenterAndRadius(this.ViewModel.LatLngValue,
                                                                      Distance.FromKilometers(0.1)));
                }
            }
            catch (Exception exc)
            {
                // Any exception from the location lookups or region moves is logged and not
                // rethrown.
                X2Log.WriteError(exc);
            }
            finally
            {
                this.locationCts?.Dispose();
                this.locationCts = null;
            }
        }

        private void OnMapPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "VisibleRegion" && this.ViewModel != null)
            {
                // Panning or zooming changes VisibleRegion, and its center becomes the selected
                // coordinate.
                this.ViewModel.LatLngValue = this.map.VisibleRegion.Center;
            }
        }

        private void SetMapCenter(Location location)
        {
            if (location != null)
            {
                var position = new Position(location.Latitude, location.Longitude);
                // Device locations use a 1 km radius, between the 10 km default view and the 0.1
                // km saved or searched view.
                this.map.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromKilometers(1)));
            }
        }

        private static void SearchLocationPropertyChanged(BindableObject target, object oldValue, object newValue)
        {
            // Targets that are not this view and null values are ignored, so clearing the binding
            // leaves the map where it is.
            var selectCoordinatesView = target as SelectCoordinatesView;
            var location = newValue as Location;

            if (location != null && selectCoordinatesView != null)
            {
                selectCoordinatesView.map.MoveToRegion(
                    MapSpan.FromCenterAndRadius(new Position(location.Latitude, location.Longitude),
                                                Distance.FromKilometers(0.1)));
            }
        }

        private void LayerButton_OnClicked(object sender, EventArgs e)
        {
            // Toggles between Hybrid and Street, swapping the button's icon from the app resources
            // to match.
            if (this.map.MapType == MapType.Hybrid)
            {
                this.LayerButton.IconImageSource = (FontImageSource)App.Current.Resources["TerrainIcon"];
                this.map.MapType = MapType.Street;
            }
            else
            {
                this.LayerButton.IconImageSource = (FontImageSource)App.Current.Resources["StreetIcon"];
                this.map.MapType = MapType.Hybrid;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs on every appearance; the map is built only once, but the location step repeats
            // each time.
            this.SetupMapView().FireAndForget();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Cancels only a pending request, because SetupMapView nulls the token source once it
            // finishes.
            if (this.locationCts != null && !this.locationCts.IsCancellationRequested)
            {
                this.locationCts.Cancel();
            }
        }

        public void Destroy()
        {
            if (this.map != null)
            {
                // Removing and nulling the map lets the next SetupMapView call build a new one
                // with fresh pins.
                this.MapLayout.Children.Remove(this.map);

                this.map = null;
            }
        }
    }
}
