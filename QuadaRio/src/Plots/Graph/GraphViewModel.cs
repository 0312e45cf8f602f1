/*
 * Keeps one shared view model for the graph page, turning chosen address statistics into
 * Syncfusion line and scatter series on a single GraphView and adding a time-windowed average line
 * per group of alike series. Items and AverageItems drive the chart: their CollectionChanged
 * handlers add or remove chart series and alarm annotations, restyle lines and refresh the fetch
 * command. New statistics come in through DoPickNewSeries or AddStatGraph, which build GraphItems
 * and then run FetchData. FetchData loads each distinct address and key from FromDate to the day
 * after ToDate and then rebuilds the averages. Changing either date starts a fetch unless
 * suppressFetch is set, which DoReset does while it restores the default seven-day range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Syncfusion.SfChart.XForms;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using QuadaRio.API;
using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Model.Stats;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using QuadaRio.Utils.Navigation;

namespace QuadaRio.Plots.Graph
{
	public class GraphViewModel : BaseViewModel, INavigationAware
	{
		private static GraphViewModel _instance;
		/// <summary>
		/// Created lazily with the app's current Context; Dispose sets _instance back to null, so
		/// the next access builds a fresh model, page and set of subscriptions.
		/// </summary>
		public static GraphViewModel Instance => _instance ??= new GraphViewModel(App.Current.Context);

		private GraphViewModel(Context ctx) : base(ctx)
		{
			// Opts out of disposal on navigation, so the singleton and its GraphView outlive a
			// page change.
			DisposeOnNavigation = false;

			// Subscribed before anything is added, so every GraphItem entering either collection
			// gets its series placed on the chart.
			Items.CollectionChanged += OnItemsChanged;
			AverageItems.CollectionChanged += OnAverageChanged;

			// FetchData shares FetchSemaphore with AddStatGraph, which raises its use count around
			// its own first load of a series.
			FetchData = new AsyncCommand(DoFetchData, semaphore: FetchSemaphore);
			PickNewSeries = new AsyncCommand(DoPickNewSeries);
			Reset = new AsyncCommand(DoReset);
			ResetZoom = new AsyncCommand(DoResetZoom);
			ShowHelp = new AsyncCommand(DoShowHelp);

			// The page binds directly to this instance, and ColorsChanged reapplies the palette to
			// the existing lines.
			GraphView.BindingContext = this;
			GraphView.ColorsChanged += UpdateColors;

			// A site switch clears everything through DoReset; the handler is detached again in
			// Dispose.
			Ctx.ActiveSiteChanged += OnCtxOnActiveSiteChanged;
		}

		private void OnCtxOnActiveSiteChanged (Site site) 
		{
			DoReset();
		}

		/// <summary>
		/// Deduplicates on address and ExtraKey, so an address with several series under one key is
		/// loaded only once. All loads run in parallel, and the averages are rebuilt only after
		/// every load has finished.
		/// </summary>
		private async Task DoFetchData ()
		{
			await Task.WhenAll (
				from pair in Items.Select (gi => (address: gi.Address, key: gi.StatSeries.ExtraKey)).Distinct()
				select pair.address.Stats.GetOrExpandSeries (pair.key, FromDate, ActualToDateTime)
			);
			await CreateAverageGraph();
		}

		/// <summary>
		/// Backed by a BindableProperty so the page can bind to it; setting it runs
		/// OnShowMarkersChanged, which updates both real and average items.
		/// </summary>
		public bool ShowMarkers { get => (bool)GetValue (ShowMarkersProperty); set => SetValue (ShowMarkersProperty, value); }

		public bool ShowLegend { get => (bool)GetValue (ShowLegendProperty); set => SetValue (ShowLegendProperty, value); }

		/// <summary>
		/// Stored in ShowAlarmLevelsProperty despite the different name; its callback shows or
		/// hides annotations and adjusts the zoom.
		/// </summary>
		public bool ShowAlarms { get => (bool)GetValue (ShowAlarmLevelsProperty); set => SetValue (ShowAlarmLevelsProperty, value); }

		private double? _minAlarmValue;

		/// <summary>
		/// Set by ExtendZoom; it is null when there is no lower alarm line, when visible data
		/// already reaches below that line, or after alarms are hidden.
		/// </summary>
		public double? MinAlarmValue
		{
			get => _minAlarmValue;
			set
			{
				_minAlarmValue = value;
				OnPropertyChanged(nameof(MinAlarmValue));
			}
		}

		private double? _maxAlarmValue;

		/// <summary>
		/// Upper counterpart of MinAlarmValue, with the same rules for when it is null.
		/// </summary>
		public double? MaxAlarmValue
		{
			get => _maxAlarmValue;
			set
			{
				_maxAlarmValue = value;
				OnPropertyChanged(nameof(MaxAlarmValue));
			}
		}

		public bool ShowAverage { get => (bool) GetValue(ShowAverageProperty); set => SetValue(ShowAverageProperty, value);}

		/// <summary>
		/// The default range spans seven calendar days: today and the six days before it.
		/// </summary>
		private DateTime _fromDate = DateTime.Today.AddDays (-6);
		private DateTime _toDate = DateTime.Today;

		public DateTime FromDate
		{
			get => _fromDate;
			// A date that would invert the range is refused.
			set
			{
				if (value > _toDate)
					return;

				// Equal dates return early, so rebinding the same value raises no PropertyChanged
				// and starts no fetch.
				if (_fromDate == value)
					return;

				_fromDate = value;
				OnPropertyChanged (nameof (FromDate));

				// DoReset sets suppressFetch while it moves both dates, so a reset starts no fetch
				// from these setters.
				if (!suppressFetch)
					FetchData.Execute();
			}
		}

		public DateTime ToDate
		{
			get => _toDate;
			set
			{
				// Mirrors FromDate: a ToDate earlier than FromDate is silently ignored, keeping
				// the old value and raising no change.
				if (value < _fromDate)
					return;

				if (_toDate == value)
					return;

				_toDate = value;
				OnPropertyChanged (nameof (ToDate));

				if (!suppressFetch)
					FetchData.Execute();
			}
		}

		/// <summary>
		/// Loads use this as their exclusive end so that all of ToDate is included; with ToDate at
		/// midnight on the 10th, the fetch ends at midnight on the 11th.
		/// </summary>
		public DateTime ActualToDateTime => ToDate.AddDays (1);

		/// <summary>
		/// Slider position in hours; the initial 12 matches the starting AverageInterval.
		/// </summary>
		private double _sliderValue = 12;

		public double SliderValue
		{
			get => _sliderValue;
			set
			{
				_sliderValue = value;
				// Truncated to whole hours, so 7.8 becomes 7, and the averages are rebuilt without
				// waiting for the rebuild to finish.
				AverageInterval = (int)value;
				CreateAverageGraph().FireAndForget();
				OnPropertyChanged(nameof(SliderValue));
				OnPropertyChanged(nameof(SliderValueText));
			}
		}

		public string SliderValueText => String.Format(I18n.TimeFormatHours, $"{SliderValue}"); 
		
		public AsyncCommandSemaphore FetchSemaphore { get; } = new AsyncCommandSemaphore ();

		public AsyncCommand FetchData { get; }

		public AsyncCommand PickNewSeries { get; }

		public AsyncCommand Reset { get; }

		public AsyncCommand ResetZoom { get; }

		public AsyncCommand ShowHelp { get; }

		public GraphView GraphView { get; } = new GraphView ();

		public ObservableCollection <GraphItem> Items { get; } = new ObservableCollection <GraphItem> ();

		public ObservableCollection <GraphItem> AverageItems { get; } = new ObservableCollection <GraphItem> ();

		/// <summary>
		/// One StatSeries per non-empty averaging group, rebuilt from scratch on every
		/// CreateAverageGraph.
		/// </summary>
		private List <StatSeries> AverageSeries { get; } = new List<StatSeries>();

		/// <summary>
		/// Parallel to StatsOfTheSeries: entry i collects the points of every series in group i.
		/// </summary>
		private List<List<DataPoint>> SortedPoints { get; } = new List<List<DataPoint>>();

		/// <summary>
		/// Entry i is the first series found for group i and supplies that group's Description,
		/// Type and ExtraKey.
		/// </summary>
		private List<StatSeries> StatsOfTheSeries { get; } = new List<StatSeries>();

		/// <summary>
		/// Width of each averaging window in hours.
		/// </summary>
		private int AverageInterval { get; set; } = 12; 

		/// <summary>
		/// Series whose Type equals one of these strings get no average line.
		/// </summary>
		private IEnumerable <string> DissApprovedAverages { get; } = new List<string>
		{
			"0",
			"1",
			"2",
			"5",
			"6",
			"9",
		};

		/// <summary>
		/// For these Types the average keeps the source ExtraKey; for every other Type its ExtraKey
		/// is empty.
		/// </summary>
		private IEnumerable <string> DuplicatedMeasurements { get; } = new List<string>
		{
			"14",
			"15",
			"7",
			"10",
			"2002",
			"2003"
		};

		/// <summary>
		/// Wraps each average StatSeries in a thicker short-dashed line and a scatter series that
		/// is hidden from the legend and trackball, then adds it to AverageItems, whose handler
		/// puts it on the chart. Average items carry no annotations and start visible only when
		/// ShowAverage is set.
		/// </summary>
		private async Task AddAverageGraph (List <StatSeries> allSeries, bool suppressFetch = false)
		{
			allSeries.ForEach (series =>
			{
				var line = new FastLineSeries 
				{
					ItemsSource = series.AllPoints,
					XBindingPath = "DT",
					YBindingPath = "Value",
					Label = series.Name,
					StrokeDashArray = LinePattern.ShortDash.GetStrokeDashArray(),
					StrokeWidth = 3,
				};

				var marker = new FastScatterSeries
				{
					ItemsSource = series.AllPoints,
					XBindingPath = "DT",
					YBindingPath = "Value",
					IsVisible = ShowMarkers,
					IsVisibleOnLegend = false,
					ShowTrackballInfo = false,
					ShapeType = ChartScatterShapeType.Ellipse,
					ScatterWidth = 8,
					ScatterHeight = 8,

				};

				var item = new GraphItem (series.Address, series, line, marker, null, this) { IsVisible = ShowAverage, IsMarkersVisible = ShowMarkers };

				item.RemoveCommand = new Command (() => RemoveItem (item));
				item.PropertyChanged += Item_PropertyChanged;

				AverageItems.Add (item);
			});

			// CreateAverageGraph passes true here because it already runs at the end of a fetch,
			// and fetching again would rebuild the averages once more.
			if(!suppressFetch)
				await FetchData.ExecuteAsync(null);
		}

		/// <summary>
		/// Adds every series of the address under key, reusing an existing item with the same
		/// address ID and SeriesKey by making it visible again. It returns without effect for a
		/// null address or a blank key, and it pushes the graph page first. When suppress_fetch is
		/// true the caller runs FetchData itself, as DoPickNewSeries does once after all its picks.
		/// </summary>
		public async Task AddStatGraph (Address address, string key, bool suppress_fetch = false)
		{
			if (address == null || String.IsNullOrWhiteSpace (key))
				return;

			await NavigateTo();

			// All is true for an empty Stats, so an address with nothing loaded also gets a load
			// for the current range.
			if (address.Stats.All (s => s.ExtraKey != key))
				try {
					// The use count is raised around the load and always dropped in finally, even
					// when GetOrExpandSeries throws.
					FetchSemaphore.IncUseCount();
					await address.Stats.GetOrExpandSeries (key, FromDate, ActualToDateTime);
				} finally {
					FetchSemaphore.DecUseCount();
				}

			foreach (var series in address.Stats.Where(s => s.ExtraKey == key))
			{
				// Matched on address ID and SeriesKey, so one address can contribute several
				// series under the same key.
				var item = Items.FirstOrDefault (gi => gi.Address.ID == address.ID && gi.StatSeries.SeriesKey == series.SeriesKey);

				if (item == null) {
					var line = new FastLineSeries {
						ItemsSource = series.AllPoints,
						XBindingPath = "DT",
						YBindingPath = "Value",
						Label = series.Name,
					};
					

					var marker = new FastScatterSeries
					{
						ItemsSource = series.AllPoints,
						XBindingPath = "DT",
						YBindingPath = "Value",
						IsVisible = ShowMarkers,
						IsVisibleOnLegend = false,
						ShowTrackballInfo = false,
						ShapeType = ChartScatterShapeType.Ellipse,
						ScatterWidth = 8,
						ScatterHeight = 8,
					};

					// Alarm lines for this series: three for an MLT address, two for a non-MLT key
					// known to MinMaxKeys, and none otherwise.
					var annotations = new List<HorizontalLineAnnotation>();
					object primaryTextColor;
					// A failed lookup leaves null, which later falls back to white label text.
					App.Current.Resources.TryGetValue("PrimaryText", out primaryTextColor);
					if (address.IsMLT) {
						object prewarnColor;
						App.Current.Resources.TryGetValue("FaultColor", out prewarnColor);
						object warnColor;
						App.Current.Resources.TryGetValue("WarningColor", out warnColor);
						object alarmColor;
						App.Current.Resources.TryGetValue("AlarmColor", out alarmColor);

						(decimal prewarnValue, decimal warnValue, decimal alarmValue) = MltMinMaxValues(series.SeriesKey, address);
						// Type 0, 1 and 2 select the PreWarn, Warn and Alarm label suffixes in
						// GetAlarmLabel.
						annotations.Add(new HorizontalLineAnnotation {
							Y1 = (double) prewarnValue,
							IsVisible = ShowAlarms,
							StrokeColor = prewarnColor != null ? (Color) prewarnColor : Color.Yellow,
							StrokeWidth = 5,
							Text = GetAlarmLabel(series.Name, true, 0)
						});
						annotations.Add(new HorizontalLineAnnotation {
							Y1 = (double) warnValue,
							IsVisible = ShowAlarms,
							StrokeColor = warnColor != null ? (Color) warnColor : Color.Orange,
							StrokeWidth = 5,
							Text = GetAlarmLabel(series.Name, true, 1)
						});
						annotations.Add(new HorizontalLineAnnotation {
							Y1 = (double) alarmValue,
							IsVisible = ShowAlarms,
							StrokeColor = alarmColor != null ? (Color) alarmColor : Color.Red,
							StrokeWidth = 5,
							Text = GetAlarmLabel(series.Name, true, 2)
						});
					} else {
						(string min, string max) = MinMaxKeys(key);
						if (min != "") {
							annotations.Add(new HorizontalLineAnnotation {
								Y1 = series.Address.GetConfigOrDefault(min, DefaultMinMax(key).min),
								IsVisible = ShowAlarms,
								StrokeColor = Color.FromRgba(LowerAlarmColor.R, LowerAlarmColor.G, LowerAlarmColor.B, 0.5),
								StrokeWidth = 5,
								Text = GetAlarmLabel(min, false) + ", " + series.Address.Name
							});
							annotations.Add(new HorizontalLineAnnotation {
								Y1 = series.Address.GetConfigOrDefault(max, DefaultMinMax(key).max),
								IsVisible = ShowAlarms,
								StrokeColor = Color.FromRgba(UpperAlarmColor.R, UpperAlarmColor.G, UpperAlarmColor.B, 0.5),
								StrokeWidth = 5,
								Text = GetAlarmLabel(max, false) + ", " + series.Address.Name
							});
						}
					}

					// Every annotation gets PrimaryText as its label colour, or white when that
					// resource was not found.
					annotations.ForEach(annotation =>
							annotation.LabelStyle.TextColor = primaryTextColor != null ? (Color)primaryTextColor : Color.White);

					item = new GraphItem (address, series, line, marker, annotations, this) {
						IsVisible 		 = true,
						IsMarkersVisible = ShowMarkers,
						IsAlarmsVisible  = ShowAlarms
					};

					item.RemoveCommand = new Command (() => RemoveItem (item));
					item.PropertyChanged += Item_PropertyChanged;

					Items.Add (item);
				}
				else {
					// Reuse keeps the item's colour, lines and annotations; only its visibility
					// changes.
					item.IsVisible = true;
				}
			}

			if (!suppress_fetch)
				await FetchData.ExecuteAsync (null);
		}

		/// <summary>
		/// Maps a raw key to the config names of its lower and upper limits, and both humidity keys
		/// share one pair. Unknown keys give empty strings, which AddStatGraph treats as no alarm
		/// lines.
		/// </summary>
		private static (string min, string max) MinMaxKeys(string key)
		{
			return key switch
			{
				"extra_raw_temp" => ("config_min_temp", "config_max_temp"),
				"extra_raw_pressure" => ("config_min_pressure", "config_max_pressure"),
				"extra_raw_humid" => ("config_min_humidity", "config_max_humidity"),
				"extra_raw_humid_extern" => ("config_min_humidity", "config_max_humidity"),
				_ => ("", "")
			};
		}


		/// <summary>
		/// Chooses PreWarn, Warn and Alarm for the axis and measure named in the SeriesKey. The
		/// string must match exactly, unit suffix included.
		/// </summary>
		private static (decimal prewarn, decimal warn, decimal alarm) MltMinMaxValues(string seriesKey, Address address) {
			var thresholds = address.GetMltThresholds();
			if (thresholds == null) {
				return (Decimal.Zero, Decimal.Zero, Decimal.Zero);
			}
			switch (seriesKey) {
				case "extra_raw_mlt_rms_vel:X mm/s":
					return (thresholds.X.RMSVelocity.PreWarn, thresholds.X.RMSVelocity.Warn, thresholds.X.RMSVelocity.Alarm); 
				case "extra_raw_mlt_rms_vel:Y mm/s":
					return (thresholds.Y.RMSVelocity.PreWarn, thresholds.Y.RMSVelocity.Warn, thresholds.Y.RMSVelocity.Alarm); 
				case "extra_raw_mlt_rms_vel:Z mm/s":
					return (thresholds.Z.RMSVelocity.PreWarn, thresholds.Z.RMSVelocity.Warn, thresholds.Z.RMSVelocity.Alarm); 
				case "extra_raw_mlt_rms_acc:X m/s²":
					return (thresholds.X.RMSAcceleration.PreWarn, thresholds.X.RMSAcceleration.Warn, thresholds.X.RMSAcceleration.Alarm); 
				case "extra_raw_mlt_rms_acc:Y m/s²":
					return (thresholds.Y.RMSAcceleration.PreWarn, thresholds.Y.RMSAcceleration.Warn, thresholds.Y.RMSAcceleration.Alarm); 
				case "extra_raw_mlt_rms_acc:Z m/s²":
					return (thresholds.Z.RMSAcceleration.PreWarn, thresholds.Z.RMSAcceleration.Warn, thresholds.Z.RMSAcceleration.Alarm); 
				case "extra_raw_mlt_peak_acc:X m/s²":
					return (thresholds.X.ZeroPeakAcceleration.PreWarn, thresholds.X.ZeroPeakAcceleration.Warn, thresholds.X.ZeroPeakAcceleration.Alarm); 
				case "extra_raw_mlt_peak_acc:Y m/s²":
					return (thresholds.Y.ZeroPeakAcceleration.PreWarn, thresholds.Y.ZeroPeakAcceleration.Warn, thresholds.Y.ZeroPeakAcceleration.Alarm); 
				case "extra_raw_mlt_peak_acc:Z m/s²":
					return (thresholds.Z.ZeroPeakAcceleration.PreWarn, thresholds.Z.ZeroPeakAcceleration.Warn, thresholds.Z.ZeroPeakAcceleration.Alarm); 
				default:
					return (Decimal.Zero, Decimal.Zero, Decimal.Zero); 
			}
		}

		/// <summary>
		/// For MLT, the label is the series name plus a localised level word picked by type; any
		/// other type, null included, gives an empty string. Otherwise each of the six config names
		/// maps to its own translated text, and any other key yields an empty label.
		/// </summary>
		private static string GetAlarmLabel(string key, bool isMLT, int? type = null) 
		{
			if (isMLT) {
				return type switch {
					0 => key + " " + I18n.PreWarn,
					1 => key + " " + I18n.Warn,
					2 => key + " " + I18n.Alarm,
					_ => "",
				};
			}

			return key switch 
			{ 
				"config_min_temp" => I18n.config_min_temp,
				"config_max_temp" => I18n.config_max_temp,
				"config_min_humidity" => I18n.config_min_humidity,
				"config_max_humidity" => I18n.config_max_humidity,
				"config_min_pressure" => I18n.config_min_pressure,
				"config_max_pressure" => I18n.config_max_pressure,
				_ => ""
			};
		}
		/// <summary>
		/// Fallback limits for keys with no configured value; an unknown key gives (0, 0).
		/// </summary>
		private static (double min, double max) DefaultMinMax(string key)
		{
			return key switch
			{
				"extra_raw_temp" => (-20, 80),
				"extra_raw_pressure" => (1, 30),
				"extra_raw_humid" => (0, 100),
				"extra_raw_humid_extern" => (0, 100),
				_ => (0, 0)
			};
		}

		/// <summary>
		/// Applies the toggle to both lists, so the markers on average lines follow it too.
		/// </summary>
		private static void OnShowMarkersChanged (BindableObject obj, object oldValue, object newValue)
		{
			var VM = (GraphViewModel) obj;

			foreach (var item in VM.Items)
				item.IsMarkersVisible = VM.ShowMarkers;
			foreach (var item in VM.AverageItems)
				item.IsMarkersVisible = VM.ShowMarkers;
		}

		/// <summary>
		/// Turning alarms on shows every item's annotations and then widens the zoom to fit the
		/// alarm lines of visible items. Turning them off clears both bounds and resets the zoom.
		/// </summary>
		private static void OnShowAlarmLevels (BindableObject obj, object oldValue, object newValue)
		{
			var VM = (GraphViewModel) obj;

			foreach (var item in VM.Items) {
				item.IsAlarmsVisible = VM.ShowAlarms;
			}

			if(VM.ShowAlarms)
				VM.ExtendZoom(VM.AlarmMinMax.min, VM.AlarmMinMax.max);
			else
			{
				VM.MinAlarmValue = null;
				VM.MaxAlarmValue = null;
				VM.DoResetZoom();
			}
		}

		private static void OnShowAverageChanged(BindableObject obj, object oldValue, object newValue)
		{
			var VM = (GraphViewModel)obj;

			foreach (var item in VM.AverageItems)
				item.IsVisible = VM.ShowAverage;
		}

		/// <summary>
		/// Defaults: markers, alarms and averages start off, and the legend starts on.
		/// </summary>
		public static readonly BindableProperty ShowMarkersProperty =
			BindableProperty.Create (
				"ShowMarkers",
				typeof(bool),
				typeof(GraphViewModel),
				false,
				BindingMode.OneWay,
				propertyChanged: OnShowMarkersChanged);

		public static readonly BindableProperty ShowLegendProperty =
			BindableProperty.Create (
				"ShowLegend",
				typeof(bool),
				typeof(GraphViewModel),
				true,
				BindingMode.OneWay);

		public static readonly BindableProperty ShowAlarmLevelsProperty =
			BindableProperty.Create (
				"ShowAlarms",
				typeof(bool),
				typeof(GraphViewModel),
				false,
				BindingMode.OneWay,
				propertyChanged: OnShowAlarmLevels);

		public static readonly BindableProperty ShowAverageProperty =
			BindableProperty.Create(
				"ShowAverage",
				typeof(bool),
				typeof(GraphViewModel),
				false,
				BindingMode.OneWay,
				propertyChanged: OnShowAverageChanged);

		public Color LowerAlarmColor
		{
			get
			{
				// Read from the app resources on every access.
				App.Current.Resources.TryGetValue("WarningColor", out var maybeCol);
				return (Color)maybeCol;
			}
		}

		public Color UpperAlarmColor
		{
			get
			{
				App.Current.Resources.TryGetValue("AlarmColor", out var maybeCol);
				return (Color)maybeCol;
			}
		}

		/// <summary>
		/// Scans the annotations of visible items only; both values stay null when there are none.
		/// NaN is replaced by the next value, so lines at NaN, 5 and 3 give (3, 5).
		/// </summary>
		public (double? min, double? max) AlarmMinMax
		{
			get
			{
				double? max = null, min = null;

				Items.ForEach(item =>
				{
					if (item.IsVisible)
					{
						foreach (var horizontalLineAnnotation in item.HorizontalAnnotations)
						{
							if (horizontalLineAnnotation.Y1 > max || max == null || double.IsNaN((double)max))
								max = horizontalLineAnnotation.Y1;
							if (horizontalLineAnnotation.Y1 < min || min == null || double.IsNaN((double)min))
								min = horizontalLineAnnotation.Y1;
						}
					}
				});

				return (min, max);
			}
		}

		/// <summary>
		/// Keeps a bound only where no point of a visible item lies beyond that limit, and a null
		/// limit never counts as exceeded. A kept bound is pushed outward by a tenth of its
		/// magnitude, so min 20 becomes 18 and max -5 becomes -4.5. When both bounds end up null,
		/// the zoom is reset.
		/// </summary>
		public void ExtendZoom(double? min, double? max)
		{
			var hasMinOutside = false;
			var hasMaxOutside = false;

			foreach (var item in Items)
			{
				if (item.StatSeries == null || !item.IsVisible)
					continue;

				if (!hasMinOutside)
					if (item.StatSeries.AllPoints.Any(point => point.Value < min))
						hasMinOutside = true;

				if (!hasMaxOutside)
					if (item.StatSeries.AllPoints.Any(point => point.Value > max))
						hasMaxOutside = true;

				// Stops scanning once both sides are known to have points outside.
				if (hasMinOutside && hasMaxOutside)
					break;
			}

			if (!hasMinOutside && min != null && !Double.IsNaN((double)min))
				MinAlarmValue = min - Math.Abs((double)min / 10);
			else
				MinAlarmValue = null;

			if (!hasMaxOutside && max != null && !Double.IsNaN((double)max))
				MaxAlarmValue = max + Math.Abs((double)max / 10);
			else
				MaxAlarmValue = null;

			if (MaxAlarmValue == null && MinAlarmValue == null)
				DoResetZoom();
		}

		/// <summary>
		/// Average items carry no annotations, so only their line and marker series move.
		/// UpdateColors restyles only Items, so average lines keep the short dash set in
		/// AddAverageGraph.
		/// </summary>
		void OnAverageChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
				foreach (var item in e.OldItems.Cast<GraphItem>())
				{
					GraphView.RemoveSeries(item.PlotSeries);
					GraphView.RemoveSeries(item.MarkerSeries);
				}

			if (e.NewItems != null)
				foreach (var item in e.NewItems.Cast<GraphItem>())
				{
					GraphView.AddSeries(item.PlotSeries);
					GraphView.AddSeries(item.MarkerSeries);
				}

			UpdateColors();

			// Lets FetchData recheck whether it can run now that the set of items has changed.
			FetchData.ChangeCanExecute();
		}

		void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (var item in e.OldItems.Cast<GraphItem>())
				{
					GraphView.RemoveSeries(item.PlotSeries);
					GraphView.RemoveSeries(item.MarkerSeries);
					item.HorizontalAnnotations.ForEach(annotation =>
						GraphView.RemoveAlarmLimits(annotation));
				}
				// The averages are derived from Items, so removal rebuilds them. Additions do not
				// rebuild here because callers follow them with a fetch or with
				// CreateAverageGraph.
				CreateAverageGraph().FireAndForget();
			}

			if (e.NewItems != null)
			{
				foreach (var item in e.NewItems.Cast<GraphItem>())
				{
					GraphView.AddSeries(item.PlotSeries);
					GraphView.AddSeries(item.MarkerSeries);
					item.HorizontalAnnotations.ForEach(annotation =>
						GraphView.AddAlarmLimits(annotation));
				}
			}

			UpdateColors();

			FetchData.ChangeCanExecute();
		}

		public void OnNavigatedFrom (NavigationParameters parameters)
		{
			// Hiding alarms also runs OnShowAlarmLevels, which clears the alarm bounds and resets
			// the zoom.
			ShowAlarms = false;
		}

		public void OnNavigatedTo (NavigationParameters parameters) { }
		
		/// <summary>
		/// Yields the whole palette with a solid line, then the whole palette again for each
		/// further pattern; with 4 colours, the 5th line gets the first colour long-dashed. Nothing
		/// is yielded when the palette is empty.
		/// </summary>
		private IEnumerable <(Color color, double [] strokeDashArray)> YieldLineStyles ()
		{
			var colors = GraphView.Colors?.Cast <ColorProxy>().ToArray();

			if (colors == null || colors.Length == 0)
				yield break;

			foreach (var pattern in new [] { LinePattern.Solid, LinePattern.LongDash, LinePattern.Dot, LinePattern.DashDot, LinePattern.ShortDash })
				foreach (var color in colors)
					yield return ((Color)color, pattern.GetStrokeDashArray());
		}

		/// <summary>
		/// Assigns styles in Items order, so removing an item shifts the style of every later line.
		/// Items beyond palette size times five keep their current style.
		/// </summary>
		private void UpdateColors()
		{
			using (var enumerator = YieldLineStyles().GetEnumerator ())
				foreach (var item in Items)
					if (enumerator.MoveNext()) {
						item.Color = (ColorProxy) enumerator.Current.color;
						item.PlotSeries.StrokeDashArray = enumerator.Current.strokeDashArray;
					}
		}

		/// <summary>
		/// Runs two pickers: first addresses of the active site, sorted by their drawing-tree text,
		/// then the statistics those addresses offer. Cancelling or choosing nothing at either step
		/// ends the flow. Fetching is held back until one CreateAverageGraph and one FetchData at
		/// the end.
		/// </summary>
		async Task DoPickNewSeries ()
		{
			var addresses = await new PickerDialog {
				ModalWidth = 500,
				Title = I18n.Addresses,
				Options = Ctx.ActiveSite.Addresses.Select (address => new PickerOption {
					Key = address,
					Display = address.GetDrawingTree ()
				}).OrderBy (option => option.Display, stringComparer)
			}.ShowMultiDialogAsync <Address> ();

			if (addresses == null || addresses.Count == 0)
				return;

			// Keyed by stat code, so single options can be looked up for the reordering below.
			var statsOptions = addresses
				.SelectMany (addr => addr.AvailableStats)
				.Distinct()
				.Select (pair => new PickerOption { Key = pair.Key, Display = App.TranslateCode (pair.Key, pair.Value) })
				.ToDictionary (opt => opt.Key, opt => opt);

			// sort floats at top
			var sortedOptions = statsOptions.Values.ToList();

			// For MLT addresses, up to four options move to the top in a fixed order, with a unit
			// appended to their display text. Options these addresses lack are skipped because
			// Remove returns false for them.
			if (addresses.Any(address => address.IsMLT))
			{
				var topFloatsIndex = 0;

				var velENVOption = statsOptions.GetOrDefault ("extra_raw_mlt_rms_vel", null);
				if (sortedOptions.Remove(velENVOption))
					sortedOptions.Insert(topFloatsIndex++, FormatDisplay(velENVOption, "{0} (mm/s)"));
				var rmsAccENVOption = statsOptions.GetOrDefault ("extra_raw_mlt_rms_acc", null);
				if (sortedOptions.Remove(rmsAccENVOption))
					sortedOptions.Insert(topFloatsIndex++, FormatDisplay(rmsAccENVOption, "{0} (m/s²)"));
				var peakAccENVOption = statsOptions.GetOrDefault ("extra_raw_mlt_peak_acc", null);
				if (sortedOptions.Remove(peakAccENVOption))
					sortedOptions.Insert(topFloatsIndex++, FormatDisplay(peakAccENVOption, "{0} (m/s²)"));

				var tempOption = statsOptions.GetOrDefault("extra_raw_temp", null);
				if (sortedOptions.Remove(tempOption))
					sortedOptions.Insert(topFloatsIndex, FormatDisplay(tempOption, "{0} (°C)"));
			}

			var stats = await new PickerDialog {
				Title = I18n.Statistics,
				Options = sortedOptions
			}.ShowMultiDialogAsync <string> ();

			if (stats == null || stats.Count == 0)
				return;

			// Only pairs where the address lists the stat are added, so a stat offered by some of
			// the chosen addresses is added just for those.
			foreach (var addr in addresses)
				foreach (var stat in stats)
					if (addr.AvailableStats.ContainsKey(stat))
						await AddStatGraph(addr, stat, true);

			await CreateAverageGraph();
			await FetchData.ExecuteAsync(null);
		}

		/// <summary>
		/// Changes the option in place and returns it, so a display of Temp with "{0} (°C)" becomes
		/// Temp (°C).
		/// </summary>
		internal static PickerOption FormatDisplay (PickerOption opt, string format)
		{
			opt.Display = String.Format(format, opt.Display);
			return opt;
		}

		Task DoReset ()
		{
			AverageItems.Clear();
			Items.Clear();
			// Set before the dates move, so their setters skip FetchData.
			suppressFetch = true;
			ToDate = DateTime.Today;
			FromDate = DateTime.Today.AddDays (-6);
			// Set again: a range wholly after today refuses the first ToDate until FromDate moved.
			ToDate = DateTime.Today;
			// Collection Clear raises a Reset event with no OldItems, so the handlers do not take
			// series off the chart; that is done here instead.
			GraphView.ClearSeries();
			GraphView.ClearAnnotations();
			suppressFetch = false;

			return Task.CompletedTask;
		}

		Task DoResetZoom ()
		{
			GraphView.ResetZoom();

			return Task.CompletedTask;
		}

		private static async Task DoShowHelp ()
		{
			// Desktop and touch devices get different help texts.
			await App.Current.MainPage.DisplayAlert (
				I18n.Help,
				Device.Idiom == TargetIdiom.Desktop ? I18n.GraphHelpDesktop : I18n.GraphHelpTouch,
				I18n.OK
			);
		}

		private IEnumerable<StatSeries> AllSeries => Items.Select(graph => graph.StatSeries);

		/// <summary>
		/// Culture-aware, case-insensitive comparer using Swedish rules, used to sort the address
		/// options.
		/// </summary>
		private static readonly IComparer <string> stringComparer = StringComparer.Create (CultureInfo.GetCultureInfo ("sv-SE"), true);

		private bool suppressFetch;

		/// <summary>
		/// Series are taken off the chart directly because Clear reports no OldItems. The grouping
		/// lists are also emptied so that CreateAverageList starts from nothing.
		/// </summary>
		private Task RemoveAverageValues()
		{
			foreach (var item in AverageItems)
			{
				GraphView.RemoveSeries(item.MarkerSeries);
				GraphView.RemoveSeries(item.PlotSeries);
			}

			AverageItems.Clear();
			AverageSeries.Clear();
			StatsOfTheSeries.Clear();
			SortedPoints.Clear();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Groups every series in Items by Description and Type, skipping excluded Types, and
		/// appends each group's segment points to SortedPoints at the group's index. Two series
		/// from different addresses with the same Description and Type share one group and so one
		/// average line.
		/// </summary>
		private Task CreateAverageList()
		{
			AllSeries.ForEach(element =>
			{
				if (DissApprovedAverages.Any(a => element.Type.Equals(a)))
					return;

				var typeIndex = 0;
				var index = 0;
				var hasIndex = false;

				// Seeds group 0 with the first series; the lookup below then finds it, so it is
				// not added twice.
				if (StatsOfTheSeries.Count == 0)
				{
					StatsOfTheSeries.Add(element);
					var graphPoints = new List<DataPoint>();
					SortedPoints.Add(graphPoints);
				}

				StatsOfTheSeries.ForEach(series =>
				{
					if (series.Description == element.Description && series.Type == element.Type)
					{
						typeIndex = index;
						hasIndex = true;
					}

					index++;
				});
			
				if (!hasIndex)
				{
					StatsOfTheSeries.Add(element);
					typeIndex = StatsOfTheSeries.Count - 1;
					var graphPoints = new List<DataPoint>();
					SortedPoints.Add(graphPoints);
				}

				element.Segments.ForEach(segment => 
					segment.Points.ForEach(point => SortedPoints[typeIndex].Add(point)));
			});

			CreateAverageSegmentAndSeries();

			return Task.CompletedTask;
		}

		/// <summary>
		/// For each group, sorts the points by time and closes a window at the first point more
		/// than AverageInterval hours after the window start, or at the last timestamp. The closing
		/// point counts in the window it closes. With 12 hours and points at 0, 6, 13, 20 and 30
		/// hours, this emits the mean of 0, 6 and 13 placed at 0h, then the mean of 20 and 30
		/// placed at 20h.
		/// </summary>
		private void CreateAverageSegmentAndSeries()
		{
			var statIndex = 0;
			SortedPoints.ForEach(groupPoints =>
			{
				// An empty group still advances statIndex, keeping it aligned with
				// StatsOfTheSeries.
				if (groupPoints.Count == 0)
				{
					statIndex++;
					return;
				}

				var averageDataPoints = new List<DataPoint>();

				var points = new List<DataPoint>();
				groupPoints.ForEach(point => points.Add(point));
				var segmentPoints = points.OrderBy(pt => pt.DT).ToArray();

				var startMeasure = segmentPoints[0].DT;
				var pointAverage = 0d;
				var count = 0;
				var windowCount = 0;

				segmentPoints.ForEach(point =>
				{
					if ((point.DT - startMeasure) <= TimeSpan.FromHours(AverageInterval))
					{
						if (point.DT != segmentPoints.Last().DT)
						{
							pointAverage += point.Value;
							count++;
							windowCount++;
							return;
						}
					}
					
					windowCount++;
					pointAverage += point.Value;
					// Means are rounded to one decimal. The first window is placed at its start,
					// and later ones at a point around the middle of the window.
					averageDataPoints.Add(new DataPoint(averageDataPoints.Count == 0 ? startMeasure : segmentPoints[count - windowCount/2].DT, Math.Round( pointAverage / windowCount, 1)));
					startMeasure = point.DT;
					pointAverage = 0;
					windowCount = 0;
					count++;
				});

				// Rows of Unix milliseconds and value, in the layout RawStatData takes.
				var data = new double[averageDataPoints.Count, 2];
				var index = 0;
				averageDataPoints.ForEach(point =>
				{
					data[index, 0] = point.DT.ToUnixMs();
					data[index, 1] = point.Value;
					index++;
				});

				var extraKey = DuplicatedMeasurements.Any(measurement => measurement == StatsOfTheSeries[statIndex].Type) ? StatsOfTheSeries[statIndex].ExtraKey : "";

				var statSet = new RawStatData 
				{
					Name = App.TranslateCode("Average", null),
					Description = StatsOfTheSeries[statIndex].Description,
					ExtraKey = extraKey,
					Data = data
				};
				// There is at least one average here, because the last point always closes a
				// window.
				var dataSegment = new DataSegment(averageDataPoints[0].DT, averageDataPoints[averageDataPoints.Count - 1].DT, averageDataPoints.ToArray());
				var addr = new AddressInfo { Name = App.TranslateCode("Average", null), ID = App.TranslateCode("Average", null) };
				// Each average lives under its own new Address named Average on the active site.
				var newStatSeries = new StatSeries(new StatCollection(new Address(Ctx.ActiveSite, addr)), statSet, dataSegment.From, dataSegment.To);

				AverageSeries.Add(newStatSeries);
				statIndex++;
			});
		}

		/// <summary>
		/// Clears the old averages, regroups the current items, then adds the new lines without
		/// starting a fetch.
		/// </summary>
		private async Task CreateAverageGraph()
		{
			await RemoveAverageValues();
			await CreateAverageList();
			await AddAverageGraph(AverageSeries, true);
		}

		/// <summary>
		/// Detaches the command and handler first, then removes the item from both collections so
		/// either kind can use this command. Dispose comes last, after the collection handlers have
		/// taken its series off the chart.
		/// </summary>
		void RemoveItem (GraphItem item)
		{
			item.RemoveCommand = null;
			item.PropertyChanged -= Item_PropertyChanged;
			Items.Remove (item);
			AverageItems.Remove (item);
			item.Dispose();
		}

		/// <summary>
		/// Rebuilds the chart entirely from both collections; only real items carry alarm
		/// annotations.
		/// </summary>
		public void ReAddSeries()
		{
			GraphView.ClearSeries();
			GraphView.ClearAnnotations();

			foreach (var item in Items)
			{
				GraphView.AddSeries(item.PlotSeries);
				GraphView.AddSeries(item.MarkerSeries);
				item.HorizontalAnnotations.ForEach(annotation =>
					GraphView.AddAlarmLimits(annotation));
			}

			foreach (var item in AverageItems)
			{
				GraphView.AddSeries(item.PlotSeries);
				GraphView.AddSeries(item.MarkerSeries);
			}
		}

		void Item_PropertyChanged (object sender, PropertyChangedEventArgs e)
		{
		}

		/// <summary>
		/// Only exceptions thrown before PushAsync returns its task are caught; a failure inside
		/// the returned task still reaches the awaiting caller.
		/// </summary>
		public Task NavigateTo ()
		{
			try
			{
				return Ctx.Navigation.PushAsync(GraphView);
			}
			catch (Exception)
			{
				return Task.CompletedTask;
			}
		}

		/// <summary>
		/// Handlers are detached first, so clearing the collections triggers no chart updates, and
		/// items are disposed before the collections are emptied. Clearing _instance lets Instance
		/// build a new model next time.
		/// </summary>
		public override void Dispose ()
		{
			Ctx.ActiveSiteChanged -= OnCtxOnActiveSiteChanged;
			Items.CollectionChanged -= OnItemsChanged;
			AverageItems.CollectionChanged -= OnAverageChanged;

			GraphView.ColorsChanged -= UpdateColors;

			Items.DisposeItems();
			Items.Clear();
			AverageItems.DisposeItems();
			AverageItems.Clear();

			GraphView.ClearSeries();
			GraphView.ClearAnnotations();
			GraphView.Behaviors?.Clear();
			
			GraphView.BindingContext = null;
			
			_instance = null;

			base.Dispose ();
		}
	}
}
