/*
 * Shows a stat series as a chart with gradient-coloured bars, plus captions for today, the last
 * twenty-four hours and the last seven days. Bindable properties bring in the series, colours,
 * title and format strings from the host page. The two fade colours are written straight into a
 * chart colour model found by name. The caption properties are computed on every read from the
 * series and format strings, and OnPropertyChanged raises change notices for them when their
 * inputs change, so bindings to them refresh.
 */
using Syncfusion.SfChart.XForms;
using QuadaRio.Resources;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WeekUsageDisplay : ContentView
    {
        public WeekUsageDisplay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null series is allowed; every caption below falls back to NaN values instead of
        /// failing.
        /// </summary>
        public static readonly BindableProperty SeriesProperty = BindableProperty.Create(
            nameof(Series), typeof(Model.Stats.StatSeries), typeof(WeekUsageDisplay),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty GraphColorProperty = BindableProperty.Create(
            nameof(GraphColor), typeof(Color), typeof(WeekUsageDisplay),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty GraphTextColorProperty = BindableProperty.Create(
            nameof(GraphTextColor), typeof(Color), typeof(WeekUsageDisplay),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// The handler runs only when the value actually changes, so the gradient keeps the stops
        /// defined for the child until a fade colour is first set.
        /// </summary>
        public static readonly BindableProperty GraphColorFadeStartProperty = BindableProperty.Create(
            nameof(GraphColorFadeStart), typeof(Color), typeof(WeekUsageDisplay),
            defaultValue: default(Color),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: GraphFadeChanged);

        public static readonly BindableProperty GraphColorFadeEndProperty = BindableProperty.Create(
            nameof(GraphColorFadeEnd), typeof(Color), typeof(WeekUsageDisplay),
            defaultValue: default(Color),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: GraphFadeChanged);

        /// <summary>
        /// Both fade properties share this handler, and it rewrites both stops each time. Setting
        /// only the start colour still writes the current end colour, so the gradient is always the
        /// last pair set.
        /// </summary>
        private static void GraphFadeChanged(BindableObject obj, object old_value, object new_value)
        {
            if (!(obj is WeekUsageDisplay view)) return;
            // Expects a child named barColorModel that is a ChartColorModel whose first custom
            // gradient has at least two stops; stop 0 takes the start colour and stop 1 the end
            // colour.
            var colorModel = (ChartColorModel)view.GetTemplateChild("barColorModel");
            colorModel.CustomGradientColors[0].GradientStops[0].Color = view.GraphColorFadeStart;
            colorModel.CustomGradientColors[0].GradientStops[1].Color = view.GraphColorFadeEnd;
        }

        public static readonly BindableProperty TitleProperty = BindableProperty.Create(
            nameof(Title), typeof(string), typeof(WeekUsageDisplay),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty DeltaStringFormatProperty = BindableProperty.Create(
            nameof(DeltaStringFormat), typeof(string), typeof(WeekUsageDisplay),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty RateStringFormatProperty = BindableProperty.Create(
            nameof(RateStringFormat), typeof(string), typeof(WeekUsageDisplay),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        public Model.Stats.StatSeries Series
        {
            get => (Model.Stats.StatSeries)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public Color GraphColor
        {
            get => (Color)GetValue(GraphColorProperty);
            set => SetValue(GraphColorProperty, value);
        }

        public Color GraphTextColor
        {
            get => (Color)GetValue(GraphTextColorProperty);
            set => SetValue(GraphTextColorProperty, value);
        }

        public Color GraphColorFadeStart
        {
            get => (Color)GetValue(GraphColorFadeStartProperty);
            set => SetValue(GraphColorFadeStartProperty, value);
        }

        public Color GraphColorFadeEnd
        {
            get => (Color)GetValue(GraphColorFadeEndProperty);
            set => SetValue(GraphColorFadeEndProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string DeltaStringFormat
        {
            get => (string)GetValue(DeltaStringFormatProperty);
            set => SetValue(DeltaStringFormatProperty, value);
        }

        public string RateStringFormat
        {
            get => (string)GetValue(RateStringFormatProperty);
            set => SetValue(RateStringFormatProperty, value);
        }

        /// <summary>
        /// Each delta caption is two lines: the delta, then the hourly rate in brackets. With
        /// DeltaStringFormat "{0:F1} kWh", RateStringFormat "{0:F2}/h", Delta 12.34 and HourlyRate
        /// 0.5, the caption is "12.3 kWh" and "(0.50/h)" under it, with the decimal sign taken from
        /// the current culture. With no formats and no series it reads "NaN" over "(NaN)".
        /// </summary>
        public string TodayDelta => string.Format(DeltaStringFormat ?? "{0}", Series?.TodayStats.Delta ?? double.NaN) +
                                    "\n(" + string.Format(RateStringFormat ?? "{0}", Series?.TodayStats.HourlyRate ?? double.NaN) + ")";

        public string DayDelta => string.Format(DeltaStringFormat ?? "{0}", Series?.TwentyFourHourStats.Delta ?? double.NaN) +
                                  "\n(" + string.Format(RateStringFormat ?? "{0}", Series?.TwentyFourHourStats.HourlyRate ?? double.NaN) + ")";

        public string WeekDelta => string.Format(DeltaStringFormat ?? "{0}", Series?.SevenDayStats.Delta ?? double.NaN) +
                                   "\n(" + string.Format(RateStringFormat ?? "{0}", Series?.SevenDayStats.HourlyRate ?? double.NaN) + ")";

        /// <summary>
        /// Rate-only captions use the same format fallback and NaN default as the rate line of the
        /// delta captions.
        /// </summary>
        public string TodayRate => string.Format(RateStringFormat ?? "{0}", Series?.TodayStats.HourlyRate ?? double.NaN);
        public string DayRate => string.Format(RateStringFormat ?? "{0}", Series?.TwentyFourHourStats.HourlyRate ?? double.NaN);
        public string WeekRate => string.Format(RateStringFormat ?? "{0}", Series?.SevenDayStats.HourlyRate ?? double.NaN);

        /// <summary>
        /// Computed captions have no bindable property of their own, so their notices are raised
        /// here from the inputs. Only a new Series reference triggers this; changes made inside the
        /// same series object do not.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(DeltaStringFormat) || propertyName == nameof(Series))
            {
                // These nested calls pass caption names that match neither condition, so they
                // raise their notice and stop without recursing further.
                OnPropertyChanged(nameof(TodayDelta));
                OnPropertyChanged(nameof(DayDelta));
                OnPropertyChanged(nameof(WeekDelta));
            }
            if (propertyName == nameof(RateStringFormat) || propertyName == nameof(Series))
            {
                OnPropertyChanged(nameof(TodayRate));
                OnPropertyChanged(nameof(DayRate));
                OnPropertyChanged(nameof(WeekRate));
            }
        }
    }
}
