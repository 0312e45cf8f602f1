// Stand-in for Syncfusion.SfChart.XForms.SfChart: a chart view that holds what the app sets (axes, series,
// annotations, behaviors, legend, colour model); it draws nothing.
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public class SfChart : View
    {
        public static readonly BindableProperty ChartPaddingProperty =
            BindableProperty.Create(nameof(ChartPadding), typeof(Thickness), typeof(SfChart), default(Thickness));

        readonly ChildElements children;
        ChartAxis primaryAxis, secondaryAxis;
        ChartLegend legend;
        ChartColorModel colorModel;

        public SfChart()
        {
            children = new ChildElements(this);
            Series = new ChartCollection<ChartSeries>(children);
            ChartAnnotations = new ChartCollection<ChartAnnotation>(children);
            ChartBehaviors = new ChartCollection<ChartBehavior>(children);
        }

        public Thickness ChartPadding
        {
            get => (Thickness)GetValue(ChartPaddingProperty);
            set => SetValue(ChartPaddingProperty, value);
        }

        public ChartAxis PrimaryAxis { get => primaryAxis; set => primaryAxis = children.Replace(primaryAxis, value); }
        public ChartAxis SecondaryAxis { get => secondaryAxis; set => secondaryAxis = children.Replace(secondaryAxis, value); }
        public ChartLegend Legend { get => legend; set => legend = children.Replace(legend, value); }
        public ChartColorModel ColorModel { get => colorModel; set => colorModel = children.Replace(colorModel, value); }

        public ChartCollection<ChartSeries> Series { get; }
        public ChartCollection<ChartAnnotation> ChartAnnotations { get; }
        public ChartCollection<ChartBehavior> ChartBehaviors { get; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            children.PassBindingContext();
        }
    }
}
