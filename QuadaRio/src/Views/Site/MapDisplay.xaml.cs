/*
 * Hosts a Xamarin.Forms map inside MapLayout and rebuilds or removes it as the bindable properties
 * change. Changes to Coordinates and ShowMap call SetupMapView, which replaces any existing map
 * with a new one, or DestroyMapView, which detaches the map and clears the field. MapHeight
 * resizes the control and its named children together, and DisableInput is copied to the map's
 * InputTransparent. The single map field is the shared state that the handlers and Dispose check
 * before acting.
 */
using System.Threading.Tasks;
using QuadaRio.Utils.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using Map = Xamarin.Forms.Maps.Map;

namespace QuadaRio.Views.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapDisplay : System.IDisposable
    {
        /// <summary>
        /// Default height is 150, and HeightChanged pushes each new value down to the inner
        /// elements.
        /// </summary>
        public static readonly BindableProperty MapHeightProperty =
            BindableProperty.Create(nameof(MapHeight), typeof(double), typeof(MapDisplay),
                150.0, BindingMode.TwoWay, null, HeightChanged);

        public static readonly BindableProperty DisableInputProperty =
            BindableProperty.Create(nameof(DisableInput), typeof(bool), typeof(MapDisplay),
                false, BindingMode.TwoWay, null, DisableInputChanged);

        public static readonly BindableProperty CoordinatesProperty =
            BindableProperty.Create(nameof(Coordinates), typeof(Position?), typeof(MapDisplay),
                null, BindingMode.TwoWay, null, CoordinatesChanged);

        public static readonly BindableProperty ShowMapProperty =
            BindableProperty.Create(nameof(ShowMap), typeof(bool), typeof(MapDisplay),
                true, BindingMode.TwoWay, null, ShowMapChanged);

        private Map map = null;

        public double MapHeight
        {
            get => (double)GetValue(MapHeightProperty);
            set => SetValue(MapHeightProperty, value);
        }

        public bool DisableInput
        {
            get => (bool)GetValue(DisableInputProperty);
            set => SetValue(DisableInputProperty, value);
        }

        public Position? Coordinates
        {
            get => (Position?)GetValue(CoordinatesProperty);
            set => SetValue(CoordinatesProperty, value);
        }

        public bool ShowMap
        {
            get => (bool)GetValue(ShowMapProperty);
            set => SetValue(ShowMapProperty, value);
        }

        public bool HasCoordinates => Coordinates.HasValue;

        private static void HeightChanged(BindableObject obj, object oldValue, object newValue)
        {
            var mapDisplay = (MapDisplay)obj;
            // A chained assignment gives the control, Frame and Stack the same height.
            mapDisplay.HeightRequest = mapDisplay.Frame.HeightRequest = mapDisplay.Stack.HeightRequest = (double)newValue;
        }

        private static void DisableInputChanged(BindableObject obj, object oldValue, object newValue)
        {
            // Before a map exists the value is only stored, and SetupMapView reads DisableInput
            // when it creates the map.
            if (((MapDisplay)obj)?.map != null)
            {
                ((MapDisplay)obj).map.InputTransparent = (bool)newValue;
            }
        }

        private static void CoordinatesChanged(BindableObject obj, object oldValue, object newValue)
        {
            MapDisplay mapDisplay = (MapDisplay)obj;
            // HasCoordinates reads the already updated property, so clearing Coordinates to null
            // removes an existing map.
            if (mapDisplay != null && !mapDisplay.HasCoordinates && mapDisplay.map != null)
            {
                mapDisplay.DestroyMapView();
                return;
            }

            // A new position rebuilds the map only while ShowMap is true; otherwise the map is
            // built later, when ShowMap turns on.
            if (((Position?)newValue).HasValue && mapDisplay.ShowMap)
            {
                mapDisplay.SetupMapView().FireAndForget();
            }
        }

        private static void ShowMapChanged(BindableObject obj, object oldValue, object newValue)
        {
            MapDisplay mapDisplay = (MapDisplay)obj;
            if ((bool)newValue)
            {
                // When ShowMap turns on with no coordinates, an existing map is removed, but if
                // there is no map, SetupMapView builds one at the default location.
                if (mapDisplay != null && !mapDisplay.HasCoordinates && mapDisplay.map != null)
                {
                    mapDisplay.DestroyMapView();
                    return;
                }

                mapDisplay?.SetupMapView().FireAndForget();
            }
            else if (mapDisplay.map != null)
            {
                mapDisplay.DestroyMapView();
            }
        }

        public MapDisplay()
        {
            InitializeComponent();

            // Builds the map at once if both values are already set when InitializeComponent
            // returns.
            if (HasCoordinates && ShowMap)
            {
                SetupMapView().FireAndForget();
            }
        }

        public void DestroyMapView()
        {
            // Clearing the field makes later null checks treat the map as gone.
            MapLayout.Children.Remove(map);
            map = null;
        }

        public Task SetupMapView()
        {
            // Removing the old map first keeps at most one map in MapLayout.
            if (map != null) DestroyMapView();

            // Without coordinates the map uses this fixed center with a 10 km radius; with
            // coordinates it centers on them with a 0.1 km (100 m) radius.
            Position location = new Position(57.70862392069399, 11.971361915277821);
            double kilometerRadius = 10;
            if (Coordinates.HasValue)
            {
                location = Coordinates.Value;
                kilometerRadius = 0.1;
            }

            map = new Map(MapSpan.FromCenterAndRadius(location, Distance.FromKilometers(kilometerRadius)))
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                InputTransparent = DisableInput,
                MapType = MapType.Street,
                HasZoomEnabled = Device.RuntimePlatform == Device.Android,
                HasScrollEnabled = Device.RuntimePlatform == Device.Android
            };

            // Proportional bounds (0, 0, 1, 1) with AbsoluteLayoutFlags.All make the map fill
            // MapLayout, and LowerChild places it behind the other children.
            MapLayout.Children.Add(map, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            MapLayout.LowerChild(map);

            // On Android the map starts with zoom and scroll on, and about 100 ms later both are
            // switched off on the main thread. The field is read at that time, so nothing happens
            // if the map was destroyed in between.
            if (Device.RuntimePlatform == Device.Android)
            {
                Task.Run(async () =>
                {
                    System.Threading.Thread.Sleep(100);
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (map != null)
                        {
                            map.HasZoomEnabled = false;
                            map.HasScrollEnabled = false;
                        }
                    });
                }).FireAndForget();
            }

            // Everything above runs synchronously apart from the detached Android step, so the
            // returned task is already complete.
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (map != null)
            {
                DestroyMapView();
            }
        }
    }
}
