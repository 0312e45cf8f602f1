/*
 * Keeps one plotted data source in step with its chart visuals: a line series, a scatter series
 * for markers, and an optional list of horizontal line annotations. Bindable Color and visibility
 * properties carry property-changed callbacks that push the new state onto those chart objects.
 * The constructor subscribes to the stat series' DataChanged event, so both chart series are
 * re-pointed at its points whenever the data changes. Dispose undoes that subscription and drops
 * every reference, doing so only once.
 */
using System;
using System.Collections.Generic;
using QuadaRio.Model;
using QuadaRio.Model.Stats;
using Syncfusion.SfChart.XForms;
using Syncfusion.Licensing;
using SkiaSharp;
using Xamarin.Forms;
using System.Windows.Input;
using QuadaRio.Utils;

namespace QuadaRio.Plots.Graph
{
    public class GraphItem : BindableObject, IDisposable
    {
        /*
         * This class is used to manage the various visual plot elements 
         * associated with a graph.
         */
        private bool _disposed;

        /// <summary>
        /// Two-way bound and defaulting to black; ColorChanged copies each new value onto both the
        /// line and the marker series.
        /// </summary>
        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create("Color", typeof(ColorProxy), typeof(GraphItem), 
                (ColorProxy)SKColors.Black, BindingMode.TwoWay, null, ColorChanged);
        /// <summary>
        /// IsVisible, IsMarkersVisible and IsAlarmsVisible share VisibilityChanged, which
        /// recomputes every visual from all three current values, so the order in which they are
        /// set does not matter.
        /// </summary>
        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create("IsVisible", typeof(bool), typeof(GraphItem), true, BindingMode.TwoWay, null, VisibilityChanged);

        public static readonly BindableProperty IsMarkersVisibleProperty =
            BindableProperty.Create("IsMarkersVisible", typeof(bool), typeof(GraphItem), false, BindingMode.TwoWay, null, VisibilityChanged);

        public static readonly BindableProperty RemoveCommandProperty =
            BindableProperty.Create("RemoveCommand", typeof(ICommand), typeof(GraphItem), null, BindingMode.TwoWay);

        public static readonly BindableProperty IsAlarmsVisibleProperty =
            BindableProperty.Create("IsAlarmsVisible", typeof(bool), typeof(GraphItem), false, BindingMode.TwoWay,
                null, VisibilityChanged);

        public Address Address { get; private set; }
        public StatSeries StatSeries { get; private set; }
        public FastLineSeries PlotSeries { get; private set; }
        public FastScatterSeries MarkerSeries { get; private set; }

        public List<HorizontalLineAnnotation> HorizontalAnnotations { get; private set; }
        public GraphViewModel ViewModel { get; private set; }
        
        public ColorProxy Color
        {
            get { return (ColorProxy)GetValue(ColorProperty); }
            set
            {
                SetValue(ColorProperty, value);
            }
        }

        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set
            {
                SetValue(IsVisibleProperty, value);
            }
        }

        public ICommand RemoveCommand
        {
            get { return (ICommand)GetValue(RemoveCommandProperty); }
            set
            {
                SetValue(RemoveCommandProperty, value);
            }
        }
        public bool IsMarkersVisible
        {
            get { return (bool)GetValue(IsMarkersVisibleProperty); }
            set
            {
                SetValue(IsMarkersVisibleProperty, value);
            }
        }
        public bool IsAlarmsVisible
        {
            get { return (bool)GetValue(IsAlarmsVisibleProperty); }
            set
            {
                SetValue(IsAlarmsVisibleProperty, value);
            }
        }
        private static void ColorChanged(BindableObject obj, object old_value, object new_value)
        {
            var self = obj as GraphItem;
            self.PlotSeries.Color = self.Color;
            self.MarkerSeries.Color = self.Color;
        }

        private static void VisibilityChanged(BindableObject obj, object old_value, object new_value)
        {
            var self = obj as GraphItem;
            self.PlotSeries.IsVisible = self.IsVisible;
            // Markers need both flags, e.g. IsVisible false with IsMarkersVisible true still hides
            // them.
            self.MarkerSeries.IsVisible = self.IsVisible && self.IsMarkersVisible;
            
            // The annotation list may be null, in which case this step is skipped; each annotation
            // again needs both the item flag and the alarm flag.
            self.HorizontalAnnotations?.ForEach(annotation =>
            {
                annotation.IsVisible = self.IsVisible && self.IsAlarmsVisible;
            });

            // When the view model shows alarms, any visibility change asks it to extend the zoom
            // to the AlarmMinMax bounds.
            if (self.ViewModel.ShowAlarms)
            {
                self.ViewModel.ExtendZoom(self.ViewModel.AlarmMinMax.Item1, self.ViewModel.AlarmMinMax.Item2);
            }

            // The legend entry follows IsVisible alone, not the marker or alarm flags.
            self.PlotSeries.IsVisibleOnLegend = self.IsVisible;
        }

        /// <summary>
        /// A new Command is built on every read; flipping IsVisible goes through SetValue, so
        /// VisibilityChanged runs as for any other change.
        /// </summary>
        public ICommand ToggleVisible => new Command(DoToggleVisible);

        private void DoToggleVisible()
        {
            IsVisible = !IsVisible;
        }

        public GraphItem(Address address, StatSeries statSeries, FastLineSeries plotSeries, FastScatterSeries markerSeries, 
            List<HorizontalLineAnnotation> annotations, GraphViewModel vm)
        {
            Address = address;
            StatSeries = statSeries;
            PlotSeries = plotSeries;
            MarkerSeries = markerSeries;
            HorizontalAnnotations = annotations;
            ViewModel = vm;

            // This handler stays attached until Dispose removes it.
            StatSeries.DataChanged += StatSeries_DataChanged;
        }
        private void StatSeries_DataChanged(StatSeries series)
        {
            // Both chart series are bound to the same AllPoints collection from the series that
            // raised the event.
            PlotSeries.ItemsSource = series.AllPoints;
            MarkerSeries.ItemsSource = series.AllPoints;
        }


        #region IDisposable Implementation

        public void Dispose()
        {
            // Repeated calls return here, so references are cleared only once.
            if (_disposed)
                return;

            Address = null;
            // The handler is detached before StatSeries is cleared, since the reference is needed
            // to unsubscribe.
            StatSeries.DataChanged -= StatSeries_DataChanged;
            StatSeries = null;
            // ItemsSource is cleared before the series reference is dropped, so the chart no
            // longer holds the points.
            PlotSeries.ItemsSource = null;
            PlotSeries = null;
            MarkerSeries.ItemsSource = null;
            MarkerSeries = null;
            HorizontalAnnotations = null;
            ViewModel = null;
            _disposed = true;
        }

        #endregion




    }
}
