// Stand-in for the behaviors of Syncfusion.SfChart.XForms: zoom/pan (Reset shows the whole axes again) and the
// trackball, which keeps whether it is shown and where; touches reach it through its overridable handlers.
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public abstract class ChartBehavior : ChartElement
    {
        public SfChart Chart => Parent as SfChart;
    }

    public class ChartZoomPanBehavior : ChartBehavior
    {
        public void Reset()
        {
            var chart = Chart;
            if (chart == null)
                return;
            var axes = chart.Series.OfType<XyDataSeries>().SelectMany(s => new[] { s.XAxis, s.YAxis })
                .Concat(new[] { chart.PrimaryAxis, chart.SecondaryAxis });
            foreach (var axis in axes.Where(a => a != null))
            {
                axis.ZoomFactor = 1;
                axis.ZoomPosition = 0;
            }
        }
    }

    public class ChartTrackballBehavior : ChartBehavior
    {
        ChartTrackballLabelStyle labelStyle;

        public ChartTrackballBehavior() => LabelStyle = new ChartTrackballLabelStyle();

        public ChartTrackballLabelStyle LabelStyle { get => labelStyle; set => labelStyle = Children.Replace(labelStyle, value); }

        public bool IsActivated { get; private set; }
        public Point Location { get; private set; }

        public void Show(float x, float y)
        {
            // Only records the point and the flag, and nothing is drawn; Syncfusion's Show
            // displays the trackball and its labels at that point.
            Location = new Point(x, y);
            IsActivated = true;
        }

        public void Hide() => IsActivated = false;

        protected virtual void OnTouchDown(float x, float y) { }

        protected virtual void OnTouchMove(float x, float y)
        {
            if (IsActivated)
                Show(x, y);
        }

        protected virtual void OnTouchUp(float x, float y) => Hide();

        protected virtual void OnLongPress(float x, float y) => Show(x, y);

        protected virtual void DoubleTap(float x, float y) { }
    }
}
