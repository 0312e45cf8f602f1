// Stand-in for the annotations of Syncfusion.SfChart.XForms: a horizontal line at Y1 with its stroke and label.
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public abstract class ChartAnnotation : ChartElement
    {
        public bool IsVisible { get; set; } = true;
    }

    public abstract class ShapeAnnotation : ChartAnnotation
    {
        ChartAnnotationLabelStyle labelStyle;

        protected ShapeAnnotation() => LabelStyle = new ChartAnnotationLabelStyle();

        public double Y1 { get; set; }
        public Color StrokeColor { get; set; } = Color.Default;
        public double StrokeWidth { get; set; } = 1;
        public string Text { get; set; }
        public ChartAnnotationLabelStyle LabelStyle { get => labelStyle; set => labelStyle = Children.Replace(labelStyle, value); }
    }

    public class HorizontalLineAnnotation : ShapeAnnotation
    {
    }
}
