// Stand-in for the colour model and legend of Syncfusion.SfChart.XForms: the palette, custom colours and
// gradients, and the legend's placement and label style, as the app sets them.
using System.Collections.Generic;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum ChartColorPalette { Metro, Custom, None, Pineapple }
    public enum LegendPlacement { Top, Bottom, Left, Right }
    public enum ChartLegendOverflowMode { Wrap, Scroll }

    public class ChartColorModel : ChartElement
    {
        public ChartColorModel() => CustomGradientColors = new ChartCollection<ChartGradientColor>(Children);

        public ChartColorPalette Palette { get; set; }
        public List<Color> CustomBrushes { get; } = new List<Color>();
        public ChartCollection<ChartGradientColor> CustomGradientColors { get; }
    }

    public class ChartGradientColor : ChartElement
    {
        public ChartGradientColor() => GradientStops = new ChartCollection<ChartGradientStop>(Children);

        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public ChartCollection<ChartGradientStop> GradientStops { get; }
    }

    public class ChartGradientStop : Element
    {
        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(nameof(Color), typeof(Color), typeof(ChartGradientStop), Color.Default);

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public double Offset { get; set; }
    }

    public class ChartLegend : ChartElement
    {
        ChartLegendLabelStyle labelStyle;

        public LegendPlacement DockPosition { get; set; }
        public ChartLegendOverflowMode OverflowMode { get; set; }
        public Thickness Margin { get; set; }
        public double IconHeight { get; set; }
        public double IconWidth { get; set; }
        public double MaxWidth { get; set; }
        public ChartLegendLabelStyle LabelStyle { get => labelStyle; set => labelStyle = Children.Replace(labelStyle, value); }
    }
}
