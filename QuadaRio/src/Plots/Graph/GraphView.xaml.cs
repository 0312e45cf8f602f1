/*
 * Hosts a chart page where callers add, remove and clear data series and horizontal alarm-limit
 * annotations on Plot, or reset its zoom. Colors follows the "GraphColors" resource and raises
 * ColorsChanged on each change. Each time the page appears, a GraphViewModel binding context
 * re-adds its series.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Syncfusion.SfChart.XForms;

using QuadaRio.Utils.Extensions;
using QuadaRio.Utils.Navigation;
using QuadaRio.Views;


namespace QuadaRio.Plots.Graph
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GraphView : X2ContentPage, INavigateViewManualDestruction
	{
		/// <summary>
		/// Two-way, with OnColorsChanged as the change callback, so every new value, including one
		/// set through the dynamic resource, reaches ColorsChanged subscribers.
		/// </summary>
		public static readonly BindableProperty ColorsProperty = BindableProperty.Create(nameof(Colors), typeof(IEnumerable), typeof(GraphView), null, BindingMode.TwoWay, null, new BindableProperty.BindingPropertyChangedDelegate(OnColorsChanged));

		public GraphView() : base()
		{
			InitializeComponent();

			// Colors now tracks the "GraphColors" resource, and a change to that resource raises
			// ColorsChanged.
			SetDynamicResource(ColorsProperty, "GraphColors");
		}

		public IEnumerable Colors
		{
			get => (IEnumerable)GetValue(ColorsProperty);
			set => SetValue(ColorsProperty, value);
		}

		public event Action ColorsChanged;
		static void OnColorsChanged(BindableObject obj, object old_value, object new_value)
		{
			((GraphView)obj).ColorsChanged?.Invoke();
		}

		public void AddAlarmLimits(HorizontalLineAnnotation horizontalAnnotation)
		{
			Plot.ChartAnnotations.Add(horizontalAnnotation);
		}

		public void RemoveAlarmLimits(HorizontalLineAnnotation horizontalAnnotation)
		{
			Plot.ChartAnnotations.Remove(horizontalAnnotation);
		}

		public void AddSeries(XyDataSeries series)
		{
			Plot.Series.Add(series);
		}

		public void RemoveSeries(XyDataSeries series)
		{
			Plot.Series.Remove(series);
		}

		public void ClearSeries()
		{
			Plot.Series.Clear();
		}

		public void ClearAnnotations()
		{
			Plot.ChartAnnotations.Clear();
		}

		public void ResetZoom()
		{
			// With no series the reset is skipped, and a null ZoomPanBehavior is ignored.
			if (!Plot.Series.Any())
				return;

			ZoomPanBehavior?.Reset();
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			// The menu takes 400 units as a fraction of page width, capped at 0.8. For example, a
			// width of 1000 gives 0.4, and a width of 450 gives 0.8.
			var menuWidth = Math.Min(0.8, 400 / width);
			Menu.Placement = new Rectangle(1, 0, menuWidth, 1);
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			(BindingContext as GraphViewModel)?.ReAddSeries();
		}

		void ShowMenu_Clicked(object sender, System.EventArgs e)
		{
			Menu.ToggleVisible();
		}

		void PrimaryAxisRangeChanged(object sender, ActualRangeChangedEventArgs e)
		{
		}

		void SecondaryAxisRangeChanged(object sender, ActualRangeChangedEventArgs e)
		{
		}
	}
}
