// Stand-in for the axes of Syncfusion.SfChart.XForms (ChartAxis, NumericalAxis, DateTimeAxis, CategoryAxis): they
// hold the range, interval, styles and options the app sets; nothing is drawn, so the actual range is never
// computed and ActualRangeChanged is not raised.
using System;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum AxisLabelsIntersectAction { None, Hide, MultipleRows }
    /// <summary>
    /// Only Auto and None exist in this stub; the Syncfusion enum also has further padding modes
    /// such as Round and Additional.
    /// </summary>
    public enum NumericalPadding { Auto, None }
    /// <summary>
    /// Only three interval types exist in this stub; the Syncfusion enum also has Milliseconds,
    /// Seconds, Minutes, Months and Years.
    /// </summary>
    public enum DateTimeIntervalType { Auto, Hours, Days }

    public class ActualRangeChangedEventArgs : EventArgs
    {
        public ActualRangeChangedEventArgs(object actualMinimum, object actualMaximum)
        {
            ActualMinimum = actualMinimum;
            ActualMaximum = actualMaximum;
        }

        public object ActualMinimum { get; }
        public object ActualMaximum { get; }
    }

    public abstract class ChartAxis : ChartElement
    {
        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(ChartAxis), true);

        ChartAxisLabelStyle labelStyle;
        ChartTrackballAxisLabelStyle trackballLabelStyle;
        ChartLineStyle axisLineStyle, majorGridLineStyle;
        ChartAxisTickStyle majorTickStyle, minorTickStyle;

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public bool OpposedPosition { get; set; }
        public bool ShowMajorGridLines { get; set; } = true;
        public bool ShowMinorGridLines { get; set; } = true;
        public bool ShowTrackballInfo { get; set; }
        public AxisLabelsIntersectAction LabelsIntersectAction { get; set; } = AxisLabelsIntersectAction.Hide;
        public double PlotOffsetStart { get; set; }
        public double PlotOffsetEnd { get; set; }

        // The visible part of the axis: 1 and 0 show all of it; ChartZoomPanBehavior.Reset returns to that.
        public double ZoomFactor { get; set; } = 1;
        public double ZoomPosition { get; set; }

        public ChartAxisLabelStyle LabelStyle { get => labelStyle; set => labelStyle = Children.Replace(labelStyle, value); }
        public ChartTrackballAxisLabelStyle TrackballLabelStyle { get => trackballLabelStyle; set => trackballLabelStyle = Children.Replace(trackballLabelStyle, value); }
        public ChartLineStyle AxisLineStyle { get => axisLineStyle; set => axisLineStyle = Children.Replace(axisLineStyle, value); }
        public ChartLineStyle MajorGridLineStyle { get => majorGridLineStyle; set => majorGridLineStyle = Children.Replace(majorGridLineStyle, value); }
        public ChartAxisTickStyle MajorTickStyle { get => majorTickStyle; set => majorTickStyle = Children.Replace(majorTickStyle, value); }
        public ChartAxisTickStyle MinorTickStyle { get => minorTickStyle; set => minorTickStyle = Children.Replace(minorTickStyle, value); }

#pragma warning disable CS0067 // never raised: nothing is drawn
        public event EventHandler<ActualRangeChangedEventArgs> ActualRangeChanged;
#pragma warning restore CS0067
    }

    public class NumericalAxis : ChartAxis
    {
        public static readonly BindableProperty MinimumProperty =
            BindableProperty.Create(nameof(Minimum), typeof(double?), typeof(NumericalAxis), null);
        public static readonly BindableProperty MaximumProperty =
            BindableProperty.Create(nameof(Maximum), typeof(double?), typeof(NumericalAxis), null);
        public static readonly BindableProperty IntervalProperty =
            BindableProperty.Create(nameof(Interval), typeof(double?), typeof(NumericalAxis), null);

        public double? Minimum
        {
            get => (double?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double? Maximum
        {
            get => (double?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double? Interval
        {
            get => (double?)GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        public NumericalPadding RangePadding { get; set; }
    }

    public class DateTimeAxis : ChartAxis
    {
        public static readonly BindableProperty MinimumProperty =
            BindableProperty.Create(nameof(Minimum), typeof(DateTime?), typeof(DateTimeAxis), null);
        public static readonly BindableProperty MaximumProperty =
            BindableProperty.Create(nameof(Maximum), typeof(DateTime?), typeof(DateTimeAxis), null);

        public DateTime? Minimum
        {
            get => (DateTime?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public DateTime? Maximum
        {
            get => (DateTime?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double? Interval { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
        public int MinorTicksPerInterval { get; set; }
    }

    public class CategoryAxis : ChartAxis
    {
    }
}
