/*
 * Holds one plotted line's settings as bindable properties, all sharing the Redraw callback that
 * invalidates the chart held in Owner. The chart reads the line through DataPoints, which filters
 * DataSource down to DataPoint items and yields an empty sequence when no source is set. Owner is
 * a weak reference, so a series does not by itself keep its chart alive. A change while Owner is
 * unset or its chart is collected does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadaRio.Model.Stats;
using Xamarin.Forms;

namespace QuadaRio.Plots
{
    /// <summary>
    /// One line of a ClimateChart. The chart sets Owner and passes its BindingContext on, so
    /// DataSource, Label and Color can be bound; any change redraws the owning chart.
    /// </summary>
    public class ClimateChartSeries : BindableObject
    {
        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(ClimateChartSeries), true, propertyChanged: Redraw);

        public static readonly BindableProperty DataSourceProperty =
            BindableProperty.Create(nameof(DataSource), typeof(IEnumerable), typeof(ClimateChartSeries), null, propertyChanged: Redraw);

        public static readonly BindableProperty LabelProperty =
            BindableProperty.Create(nameof(Label), typeof(string), typeof(ClimateChartSeries), "", propertyChanged: Redraw);

        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(nameof(Color), typeof(Color), typeof(ClimateChartSeries), Color.Black, propertyChanged: Redraw);

        public static readonly BindableProperty LinePatternProperty =
            BindableProperty.Create(nameof(LinePattern), typeof(LinePattern), typeof(ClimateChartSeries), LinePattern.Solid, propertyChanged: Redraw);

        public WeakReference<ClimateChart> Owner { get; set; }

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        /// <summary>
        /// Items other than DataPoint are skipped by DataPoints.
        /// </summary>
        public IEnumerable DataSource
        {
            get => (IEnumerable)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public LinePattern LinePattern
        {
            get => (LinePattern)GetValue(LinePatternProperty);
            set => SetValue(LinePatternProperty, value);
        }

        /// <summary>
        /// OfType is lazy, so each enumeration re-reads the current source and the chart sees the
        /// items as they are when it draws.
        /// </summary>
        public IEnumerable<DataPoint> DataPoints => DataSource?.OfType<DataPoint>() ?? Enumerable.Empty<DataPoint>();

        static void Redraw(BindableObject obj, object oldValue, object newValue)
        {
            // This only asks the chart to repaint. A change made before Owner is set reaches the
            // screen only when something else invalidates the chart.
            if (((ClimateChartSeries)obj).Owner is WeakReference<ClimateChart> owner && owner.TryGetTarget(out var chart))
                chart.InvalidateSurface();
        }
    }
}
