/*
 * Draws one temperature line, and where available one humidity line, for each distinct Name in the
 * bound readings, plus an optional setpoint line on the temperature axis. The chart is rebuilt
 * from scratch whenever either bindable data property changes or the localization manager raises
 * PropertyChanged, so the localized series labels follow the current language. Children7DData is
 * bound in the constructor to the Child7DAverages path of the binding context; SetPointLineData
 * must be bound by the user of the view.
 */
using Syncfusion.SfChart.XForms;
using System;
using System.Collections;
using System.Linq;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.ViewModels.SiteVM;

namespace QuadaRio.Views.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ClimateDrawingChart : ContentView
    {
        public static readonly BindableProperty Children7DDataProperty =
            BindableProperty.Create(nameof(Children7DData), typeof(IEnumerable), typeof(ClimateDrawingChart), null,
            BindingMode.OneWay, null, DataChanged);

        /// <summary>
        /// Items are read through the "DT" and "Value" binding paths, so they need properties with
        /// those names.
        /// </summary>
        public static readonly BindableProperty SetPointLineDataProperty =
            BindableProperty.Create(nameof(SetPointLineData), typeof(IEnumerable), typeof(ClimateDrawingChart), null,
            BindingMode.OneWay, null, DataChanged);
        public ClimateDrawingChart()
        {
            InitializeComponent();

            // Only the property name is taken from the view model type; the path resolves against
            // whatever the BindingContext is.
            SetBinding(Children7DDataProperty, new Binding(nameof(SiteClimateViewModel.Child7DAverages)));

            SubscribeToLanguageChanges(this);
        }

        static void SubscribeToLanguageChanges(ClimateDrawingChart chart)
        {
            // The weak reference keeps the global manager's event from holding this view alive;
            // once the view is collected, the handler removes itself on the next language change.
            var weakChart = new WeakReference<ClimateDrawingChart>(chart);
            // Assigned null first so the lambda can refer to itself when unsubscribing.
            System.ComponentModel.PropertyChangedEventHandler handler = null;
            handler = (sender, args) =>
            {
                if (weakChart.TryGetTarget(out var target))
                    target.UpdateChildChartSeries();
                else
                    LocalizationResourceManager.Current.PropertyChanged -= handler;
            };
            LocalizationResourceManager.Current.PropertyChanged += handler;
        }

        public IEnumerable Children7DData
        {
            get => (IEnumerable)GetValue(Children7DDataProperty);
            set => SetValue(Children7DDataProperty, value);
        }

        public IEnumerable SetPointLineData
        {
            get => (IEnumerable)GetValue(SetPointLineDataProperty);
            set => SetValue(SetPointLineDataProperty, value);
        }

        /// <summary>
        /// Both data properties share this callback, so a change to either one rebuilds every
        /// series.
        /// </summary>
        static void DataChanged(BindableObject obj, object oldValue, object newValue) => (obj as ClimateDrawingChart)?.UpdateChildChartSeries();

        /// <summary>
        /// Every item in Children7DData must implement this interface, or the Cast in
        /// UpdateChildChartSeries throws InvalidCastException.
        /// </summary>
        public interface IChildData
        {
            string Name { get; }
            double Temperature { get; }
            double Humidity { get; }
            DateTime DT { get; }
        }

        void UpdateChildChartSeries()
        {
            // Clearing comes before the empty check, so null or empty data leaves an empty chart
            // instead of stale series.
            Chart.Series.Clear();

            var items = Children7DData?.Cast<IChildData>().ToArray();

            // Prevent updating the chart series with no data
            if (items is null || items.Length == 0)
                return;

            // In first position add the setpointline
            var setPointLineItems = SetPointLineData?.Cast<object>().ToArray();
            if (setPointLineItems != null && setPointLineItems.Length > 0)
            {
                var setpointLine = new FastLineSeries()
                {
                    ItemsSource = setPointLineItems,
                    XBindingPath = "DT",
                    YBindingPath = "Value",
                    IsVisibleOnLegend = false,
                    YAxis = Chart.Resources["tempAxis"] as NumericalAxis,
                };

                Chart.Series.Add(setpointLine);
            }

            // The templates are created once and shared by all series; for example, a Temperature
            // of 21.456 shows as "21.5 °C" in the trackball.
            var labelTempTemplate = new DataTemplate(() =>
            {
                var label = new Label();

                label.SetBinding(Label.TextProperty, new Binding(nameof(IChildData.Temperature), stringFormat: "{0:F1} °C"));
                label.FontSize = 15.0;
                return label;
            });

            var labelRhTemplate = new DataTemplate(() =>
            {
                var label = new Label();

                label.SetBinding(Label.TextProperty, new Binding(nameof(IChildData.Humidity), stringFormat: "{0:F1} %"));
                label.FontSize = 15.0;
                return label;
            });


            // Each distinct Name gets its own series. For example, readings named "A" and "B"
            // produce two temperature lines and up to two humidity lines.
            foreach (var group in items.GroupBy(item => item.Name))
            {
                // Sorting by DT keeps each line joining its points in time order, whatever order
                // the input has.
                var sortedGroup = group.OrderBy(item => item.DT).ToArray();

                var temperatureLine = new FastLineSeries()
                {
                    ItemsSource = sortedGroup,
                    XBindingPath = "DT",
                    YBindingPath = "Temperature",
                    Label = $"{group.Key} ({QuadaRio.Resources.I18n.extra_raw_temp})",
                    YAxis = Chart.Resources["tempAxis"] as NumericalAxis,
                    TrackballLabelTemplate = labelTempTemplate
                };

                Chart.Series.Add(temperatureLine);

                // A group whose Humidity values are all NaN gets only a temperature line.
                if (sortedGroup.Any(item => !double.IsNaN(item.Humidity)))
                {
                    var humidityLine = new FastLineSeries()
                    {
                        ItemsSource = sortedGroup,
                        XBindingPath = "DT",
                        YBindingPath = "Humidity",
                        Label = $"{group.Key} ({QuadaRio.Resources.I18n.extra_raw_humid})",
                        YAxis = Chart.Resources["rhAxis"] as NumericalAxis,
                        TrackballLabelTemplate = labelRhTemplate
                    };

                    Chart.Series.Add(humidityLine);
                }
            }
        }
    }
}
