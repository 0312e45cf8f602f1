/*
 * Holds a histogram's display settings as bindable properties and switches between a chart and a
 * list of items. The bin handler fills the list with the items it receives, ordered by value. It
 * then hides the chart and shows the title's back button. The back handler clears the list and
 * restores the chart. Both handlers look up the same three named template children, so the
 * template must provide "title", "chart" and "list" with matching types.
 */
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using QuadaRio.Plots;
using static QuadaRio.Plots.HistogramChart;

namespace QuadaRio.Views.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ClimateHistogram : ContentView
    {
        public ClimateHistogram()
        {
            InitializeComponent();
        }

        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(ClimateHistogram));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly BindableProperty ValuesProperty = BindableProperty.Create("Values", typeof(IValueItem[]), typeof(ClimateHistogram));

        public IValueItem[] Values
        {
            get { return (IValueItem[])GetValue(ValuesProperty); }
            set { SetValue(ValuesProperty, value); }
        }

        public static readonly BindableProperty MinValueProperty = BindableProperty.Create("MinValue", typeof(double), typeof(ClimateHistogram));

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        /// <summary>
        /// Unlike MinValue, this property is created with an explicit default of 100.
        /// </summary>
        public static readonly BindableProperty MaxValueProperty = BindableProperty.Create("MaxValue", typeof(double), typeof(ClimateHistogram), 100d);

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        /// <summary>
        /// Interval and LabelInterval are separate properties that each default to 1, so either can
        /// be changed without affecting the other.
        /// </summary>
        public static readonly BindableProperty IntervalProperty = BindableProperty.Create("Interval", typeof(int), typeof(ClimateHistogram), 1);

        public int Interval
        {
            get { return (int)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }

        public static readonly BindableProperty LabelIntervalProperty = BindableProperty.Create("LabelInterval", typeof(int), typeof(ClimateHistogram), 1);

        public int LabelInterval
        {
            get { return (int)GetValue(LabelIntervalProperty); }
            set { SetValue(LabelIntervalProperty, value); }
        }

        public static readonly BindableProperty ColorsProperty = BindableProperty.Create("Colors", typeof(Color[]), typeof(ClimateHistogram));

        public Color[] Colors
        {
            get { return (Color[])GetValue(ColorsProperty); }
            set { SetValue(ColorsProperty, value); }
        }

        /// <summary>
        /// Both boolean options default to false.
        /// </summary>
        public static readonly BindableProperty WrongLabelsProperty = BindableProperty.Create("WrongLabels", typeof(bool), typeof(ClimateHistogram), false);

        public bool WrongLabels
        {
            get { return (bool)GetValue(WrongLabelsProperty); }
            set { SetValue(WrongLabelsProperty, value); }
        }

        public static readonly BindableProperty ShowSpreadLabelsProperty = BindableProperty.Create("ShowSpreadLabels", typeof(bool), typeof(ClimateHistogram), false);

        public bool ShowSpreadLabels
        {
            get { return (bool)GetValue(ShowSpreadLabelsProperty); }
            set { SetValue(ShowSpreadLabelsProperty, value); }
        }

        private void HistogramChart_BinTapped(IValueItem[] items)
        {
            // These casts need the template to hold elements under these names with these types;
            // an element of another type makes the cast throw.
            var title = (Parts.TitleLabel)GetTemplateChild("title");
            var chart = (HistogramChart)GetTemplateChild("chart");
            var list = (ListView)GetTemplateChild("list");

            // OrderByDescending sorts into a new array by Value and leaves the passed array in its
            // order. For values 3, 9 and 5, the list shows 9, 5, 3.
            list.ItemsSource = items.OrderByDescending(item => item.Value).ToArray();

            title.ShowBackButton = true;
            chart.IsVisible = false;
            list.IsVisible = true;
        }

        private void TitleLabel_BackButtonTapped()
        {
            var title = (Parts.TitleLabel)GetTemplateChild("title");
            var chart = (HistogramChart)GetTemplateChild("chart");
            var list = (ListView)GetTemplateChild("list");

            // Clearing ItemsSource releases the previous bin's items; the next bin tap assigns a
            // fresh array.
            list.ItemsSource = null;

            // Undoes exactly the three visibility changes made by the bin handler, so the two
            // handlers toggle the view between chart and list.
            title.ShowBackButton = false;
            chart.IsVisible = true;
            list.IsVisible = false;
        }
    }
}
