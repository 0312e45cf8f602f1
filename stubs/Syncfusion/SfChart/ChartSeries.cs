// Stand-in for the series of Syncfusion.SfChart.XForms (ChartSeries, XyDataSeries, FastLineSeries, FastScatterSeries,
// ColumnSeries, AreaSeries): they hold the items, binding paths, axes, colours and options the app sets; nothing
// is drawn.
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum ChartScatterShapeType { Ellipse, Rectangle }

    public abstract class ChartSeries : ChartElement
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(ChartSeries), null);
        public static readonly BindableProperty LabelProperty =
            BindableProperty.Create(nameof(Label), typeof(string), typeof(ChartSeries), null);
        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(ChartSeries), true);
        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(nameof(Color), typeof(Color), typeof(ChartSeries), Color.Default);

        ChartColorModel colorModel;

        /// <summary>
        /// The stub only stores the items and never reads them or the binding paths, whereas
        /// Syncfusion builds and plots the series' data points from them.
        /// </summary>
        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public bool IsVisibleOnLegend { get; set; } = true;
        public bool EnableTooltip { get; set; }
        public bool ShowTrackballInfo { get; set; } = true;
        public DataTemplate TrackballLabelTemplate { get; set; }
        public ChartColorModel ColorModel { get => colorModel; set => colorModel = Children.Replace(colorModel, value); }
    }

    public abstract class XyDataSeries : ChartSeries
    {
        ChartAxis xAxis, yAxis;

        public string XBindingPath { get; set; }
        public string YBindingPath { get; set; }
        public double StrokeWidth { get; set; } = 2;

        // Axes of their own; without one the series uses the chart's primary and secondary axes.
        public ChartAxis XAxis { get => xAxis; set => xAxis = Children.Replace(xAxis, value); }
        public ChartAxis YAxis { get => yAxis; set => yAxis = Children.Replace(yAxis, value); }
    }

    public class FastLineSeries : XyDataSeries
    {
        public double[] StrokeDashArray { get; set; }
    }

    public class FastScatterSeries : XyDataSeries
    {
        public ChartScatterShapeType ShapeType { get; set; }
        public double ScatterWidth { get; set; } = 8;
        public double ScatterHeight { get; set; } = 8;
    }

    public class ColumnSeries : XyDataSeries
    {
        ChartDataMarker dataMarker;

        public ChartDataMarker DataMarker { get => dataMarker; set => dataMarker = Children.Replace(dataMarker, value); }
    }

    public class AreaSeries : XyDataSeries
    {
        public static readonly BindableProperty StrokeColorProperty =
            BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(AreaSeries), Color.Default);

        public Color StrokeColor
        {
            get => (Color)GetValue(StrokeColorProperty);
            set => SetValue(StrokeColorProperty, value);
        }
    }

    public class ChartDataMarker : ChartElement
    {
        DataMarkerLabelStyle labelStyle;

        public DataMarkerLabelStyle LabelStyle { get => labelStyle; set => labelStyle = Children.Replace(labelStyle, value); }
    }
}
