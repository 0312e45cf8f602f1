// Stand-in for the label and line styles of Syncfusion.SfChart.XForms: elements (so {DynamicResource} colours
// resolve through the chart) that hold the colours, sizes and formats the app sets.
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum ChartAxisLabelAlignment { Start, Center, End }
    public enum AxisElementPosition { Inside, Outside }

    public class ChartLabelStyle : Element
    {
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(ChartLabelStyle), Color.Default);

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public double FontSize { get; set; }
        public Thickness Margin { get; set; }
        public string LabelFormat { get; set; }
    }

    public class ChartAxisLabelStyle : ChartLabelStyle
    {
        public ChartAxisLabelAlignment LabelAlignment { get; set; }
        public AxisElementPosition LabelsPosition { get; set; } = AxisElementPosition.Outside;
    }

    public class ChartTrackballLabelStyle : ChartLabelStyle
    {
        public Color BorderColor { get; set; } = Color.Default;
    }

    public class ChartTrackballAxisLabelStyle : ChartLabelStyle { }
    public class ChartLegendLabelStyle : ChartLabelStyle { }
    public class DataMarkerLabelStyle : ChartLabelStyle { }
    public class ChartAnnotationLabelStyle : ChartLabelStyle { }

    public class ChartLineStyle : Element
    {
        public static readonly BindableProperty StrokeColorProperty =
            BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(ChartLineStyle), Color.Default);

        public Color StrokeColor
        {
            get => (Color)GetValue(StrokeColorProperty);
            set => SetValue(StrokeColorProperty, value);
        }

        public double StrokeWidth { get; set; } = 1;
    }

    public class ChartAxisTickStyle : ChartLineStyle { }
}
