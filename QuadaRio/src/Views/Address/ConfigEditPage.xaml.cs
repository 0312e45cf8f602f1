/*
 * Code-behind for a modal page that edits one value, either as text or by picking a point on a
 * map. On appearing it focuses the text entry and, when the view model asks for a map, builds the
 * map once, centred on the stored coordinate or a default area, then may recentre it on the device
 * location. Every change of the map's visible region writes its centre back to the view model's
 * LatLngValue, so panning sets the value. OK, Cancel and back navigation share the popped flag so
 * the modal is closed only once, and Destroy detaches the map.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.Utils.Navigation;
using QuadaRio.ViewModels;

namespace QuadaRio.Views.Address
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConfigEditPage : X2ContentPage, IDestructible, IConfirmNavigation
	{
		public static readonly BindableProperty EntryUnfocusCommandProperty =
			BindableProperty.Create(nameof(EntryUnfocusCommand), typeof(ICommand), typeof(ConfigEditPage), null, BindingMode.OneWay);

		public static readonly BindableProperty OkCommandProperty =
			BindableProperty.Create(nameof(OkCommand), typeof(ICommand), typeof(ConfigEditPage), null, BindingMode.OneWay);

		public static readonly BindableProperty CancelCommandProperty =
			BindableProperty.Create(nameof(CancelCommand), typeof(ICommand), typeof(ConfigEditPage), null, BindingMode.OneWay);

		/// <summary>
		/// Attached property: setting it on this page recentres the map on the given location at a
		/// 100 m radius; on any other target it has no effect.
		/// </summary>
		public static readonly BindableProperty SearchLocationProperty =
			BindableProperty.CreateAttached("SearchLocation", typeof(Location), typeof(ConfigEditPage), null, BindingMode.OneWay, null, SearchLocationPropertyChanged);

		/// <summary>
		/// Exists only while SetupMapView awaits a location fix, so OnDisappearing can cancel that
		/// request.
		/// </summary>
		CancellationTokenSource locationCTS;
		Xamarin.Forms.Maps.Map map;
		/// <summary>
		/// Set once the page has started closing itself; it blocks a second pop from OK, Cancel or
		/// back navigation.
		/// </summary>
		bool popped = false;

		ConfigEntryViewModel ViewModel => (ConfigEntryViewModel)BindingContext;
		public ICommand EntryUnfocusCommand
		{
			get => (ICommand)GetValue(EntryUnfocusCommandProperty);
			set => SetValue(EntryUnfocusCommandProperty, value);
		}
		public ICommand OkCommand
		{
			get => (ICommand)GetValue(OkCommandProperty);
			set => SetValue(OkCommandProperty, value);
		}
		public ICommand CancelCommand
		{
			get => (ICommand)GetValue(CancelCommandProperty);
			set => SetValue(CancelCommandProperty, value);
		}

		public static Location GetSearchLocation(BindableObject target)
		{
			return (Location)target.GetValue(SearchLocationProperty);
		}

		public static void SetSearchLocation(BindableObject target, Location value)
		{
			target.SetValue(SearchLocationProperty, value);
		}

		public ConfigEditPage()
		{
			InitializeComponent();
			// Only the unfocus and OK commands are bound here, to same-named members of the
			// binding context; CancelCommand gets no binding in this constructor.
			SetBinding(EntryUnfocusCommandProperty, new Binding(nameof(EntryUnfocusCommand)));
			SetBinding(OkCommandProperty, new Binding(nameof(OkCommand)));
		}

		async Task SetupMapView()
		{
			var locationPermission = await QuadaRio.Utils.Permission.Location.CheckAndRequestPermissionAsync(false);
			var hasLocationAccess = locationPermission == PermissionStatus.Granted;

			bool showPin = false;
			// The map is built on the first appearance only; later calls skip to the location
			// lookup, where showPin is still false.
			if (map == null)
			{
				Position position = new Position(57.70862392069399, 11.971361915277821);
				var radius = 10.0;
				if (ViewModel != null)
				{
					var p = ViewModel.LatLngValue;
					// A zero on either axis counts as unset, so (57.7, 0) keeps the default centre
					// with a 10 km radius and shows no pin.
					if (p.Latitude != 0 && p.Longitude != 0)
					{
						position = p;
						radius = .1;
						showPin = true;
					}
				}

				map = new Xamarin.Forms.Maps.Map(MapSpan.FromCenterAndRadius(position, Distance.FromKilometers(radius)))
				{
					// On UWP the user marker is hidden while a stored-location pin is shown.
					IsShowingUser = hasLocationAccess && (Device.RuntimePlatform != Device.UWP || !showPin),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					MapType = MapType.Street
				};

				if (ViewModel != null)
				{
					if (ViewModel.LatLngValue.Latitude != 0)
					{
						if (ViewModel.LatLngValue.Longitude != 0)
						{
							map.Pins.Add(new Pin()
							{
								Label = I18n.MapPreviousLocation,
								Type = PinType.Place,
								Position = ViewModel.LatLngValue
							});
						}
					}
				}
				map.PropertyChanged += OnMapPropertyChanged;
				MapLayout.Children.Add(map, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
				// Sends the map behind the other children of MapLayout so they stay visible over
				// it.
				MapLayout.LowerChild(map);
			}

			try
			{
				// The device location is only looked up when no stored pin is shown: the last
				// known fix centres the map quickly, then a fresh medium-accuracy fix with a 10 s
				// timeout replaces it.
				if (!showPin && hasLocationAccess)
				{
					var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
					locationCTS = new CancellationTokenSource();
					var location = await Geolocation.GetLastKnownLocationAsync();
					UpdateLocation(location);

					location = await Geolocation.GetLocationAsync(request, locationCTS.Token);
					UpdateLocation(location);
				}
			}
			catch (Exception ex)
			{
				X2Log.WriteError(ex);
			}
			finally
			{
				// Clearing the field after disposal means OnDisappearing finds nothing left to
				// cancel.
				locationCTS?.Dispose();
				locationCTS = null;
			}
		}

		private void UpdateLocation(Location location)
		{
			if (location != null)
			{
				Position newPosition = new Position(location.Latitude, location.Longitude);
				map.MoveToRegion(MapSpan.FromCenterAndRadius(newPosition, Distance.FromKilometers(1)));
			}
		}

		private void OnMapPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			if (args.PropertyName == nameof(Xamarin.Forms.Maps.Map.VisibleRegion))
			{
				// This also fires after programmatic moves, so UpdateLocation and the search
				// location overwrite LatLngValue too.
				ViewModel.LatLngValue = map.VisibleRegion.Center;
			}
		}

		private static void SearchLocationPropertyChanged(BindableObject target, object oldValue, object newValue)
		{
			ConfigEditPage view = target as ConfigEditPage;
			Location location = newValue as Location;
			if (location != null && view != null)
			{
				view.map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(location.Latitude, location.Longitude), Distance.FromKilometers(.1)));
			}
		}

		private void LayerButton_Clicked(object sender, EventArgs e)
		{
			// Toggles between Hybrid and Street and swaps the button icon to match.
			if (map.MapType == MapType.Hybrid)
			{
				LayerButton.ImageSource = (FontImageSource)App.Current.Resources["TerrainIcon"];
				map.MapType = MapType.Street;
			}
			else
			{
				LayerButton.ImageSource = (FontImageSource)App.Current.Resources["StreetIcon"];
				map.MapType = MapType.Hybrid;
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			if (StringEntry.IsVisible)
			{
				StringEntry.Focus();
			}
			if (ViewModel.ShowMapEntry)
			{
				SetupMapView().FireAndForget();
			}
		}

		protected override void OnDisappearing()
		{
			if (map != null)
			{
				map.PropertyChanged -= OnMapPropertyChanged;
			}
			var cts = locationCTS;
			if (cts != null && !cts.IsCancellationRequested)
			{
				// Cancels the pending fix in SetupMapView; its finally block then disposes the
				// source.
				locationCTS.Cancel();
			}
			Self.FadeTo(0, 100);
		}

		public bool CanNavigate(NavigationParameters parameters)
		{
			// New navigations always pass. The first other navigation is refused and the page pops
			// its own modal without animation; once popped is set, later ones pass.
			if (parameters.GetNavigationMode() == NavigationMode.New || popped)
				return true;

			popped = true;
			App.Current.Context.PopModalAsync(false);
			return false;
		}

		private void OkButton_Clicked(object sender, EventArgs e)
		{
			if (!popped)
			{
				popped = true;
				// The command runs before the modal is popped, so it can still read the page's
				// bound state.
				OkCommand?.Execute(null);
				App.Current.Context.PopModalAsync(false);
			}
		}

		private void CancelButton_Clicked(object sender, EventArgs e)
		{
			if (!popped)
			{
				popped = true;
				CancelCommand?.Execute(null);
				App.Current.Context.PopModalAsync(false);
			}
		}

		private void Entry_Unfocused(object sender, FocusEventArgs e)
		{
			EntryUnfocusCommand?.Execute(null);
		}

		public void Destroy()
		{
			if (map != null)
			{
				// With map set to null, a later SetupMapView builds and attaches a new map.
				MapLayout.Children.Remove(map);
				map = null;
			}
		}
	}
}
