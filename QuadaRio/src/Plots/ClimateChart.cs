/*
 * Draws a two-axis line chart with SkiaSharp. Temperature series are plotted against a left axis
 * scaled to their data, and relative humidity series against a right axis fixed at 0 to 100. Time
 * runs along the bottom, with a legend grid below it. When the series collections or their items
 * change, each series gets a weak back-reference to the chart and the chart's binding context, and
 * a redraw is requested. Paint runs a fixed sequence (paints, legend layout, axis layout, then
 * drawing). Each step reads fields the earlier ones filled in, so the order matters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using QuadaRio.Model.Stats;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.Plots {
	public class ClimateChart : PlotBase
	{
		/// <summary>
		/// Hooks up the two default collections by calling the static handler with a null old
		/// value, so only its attach branch runs. That branch links existing items and subscribes
		/// to later collection changes.
		/// </summary>
		public ClimateChart() {
			SeriesCollectionChanged(this, null, TempSeries);
			SeriesCollectionChanged(this, null, RhSeries);
		}


#region Properties

		//
		// Tick mark length in pixels
		//
		public static readonly BindableProperty TickSizeProperty =
			BindableProperty.Create(
				propertyName:nameof(TickSize),
				returnType:typeof(float),
				declaringType:typeof(ClimateChart),
				defaultValue:4.0f,
				defaultBindingMode:BindingMode.OneWay
			);
		public float TickSize {
			get { return (float)GetValue(TickSizeProperty); }
			set { SetValue(TickSizeProperty, value); }
		}

		//
		// X and Y tick label size in pixels
		//
		public static readonly BindableProperty TickLabelSizeProperty =
			BindableProperty.Create(
				propertyName:nameof(TickLabelSize),
				returnType:typeof(float),
				declaringType:typeof(ClimateChart),
				defaultValue:10.0f,
				defaultBindingMode:BindingMode.OneWay
			);
		public float TickLabelSize {
			get { return (float)GetValue(TickLabelSizeProperty); }
			set { SetValue(TickLabelSizeProperty, value); }
		}

		//
		// Legend text label size in pixels
		//
		public static readonly BindableProperty LegendTextSizeProperty =
			BindableProperty.Create(
				propertyName:nameof(LegendTextSize),
				returnType:typeof(float),
				declaringType:typeof(ClimateChart),
				defaultValue:12.0f,
				defaultBindingMode:BindingMode.OneWay
			);
		public float LegendTextSize {
			get { return (float)GetValue(LegendTextSizeProperty); }
			set { SetValue(LegendTextSizeProperty, value); }
		}

		/// <summary>
		/// Feeds both the left-axis line paint and its tick label paint. RhAxisColor and
		/// DateAxisColor do the same for the right and bottom axes, and the date-axis line paint
		/// also outlines the legend markers.
		/// </summary>
		public static readonly BindableProperty TempAxisColorProperty =
			BindableProperty.Create(
				propertyName:nameof(TempAxisColor),
				returnType:typeof(Color),
				declaringType:typeof(ClimateChart),
				defaultValue:Color.Black,
				defaultBindingMode:BindingMode.OneWay
			);
		public Color TempAxisColor {
			get { return (Color)GetValue(TempAxisColorProperty); }
			set { SetValue(TempAxisColorProperty, value); }
		}

		public static readonly BindableProperty RhAxisColorProperty =
			BindableProperty.Create(
				propertyName:nameof(RhAxisColor),
				returnType:typeof(Color),
				declaringType:typeof(ClimateChart),
				defaultValue:Color.Black,
				defaultBindingMode:BindingMode.OneWay
			);
		public Color RhAxisColor {
			get { return (Color)GetValue(RhAxisColorProperty); }
			set { SetValue(RhAxisColorProperty, value); }
		}

		public static readonly BindableProperty DateAxisColorProperty =
			BindableProperty.Create(
				propertyName:nameof(DateAxisColor),
				returnType:typeof(Color),
				declaringType:typeof(ClimateChart),
				defaultValue:Color.Black,
				defaultBindingMode:BindingMode.OneWay
			);
		public Color DateAxisColor {
			get { return (Color)GetValue(DateAxisColorProperty); }
			set { SetValue(DateAxisColorProperty, value); }
		}

		public static readonly BindableProperty LegendLabelColorProperty =
			BindableProperty.Create(
				propertyName:nameof(LegendLabelColor),
				returnType:typeof(Color),
				declaringType:typeof(ClimateChart),
				defaultValue:Color.Black,
				defaultBindingMode:BindingMode.OneWay
			);
		public Color LegendLabelColor {
			get { return (Color)GetValue(LegendLabelColorProperty); }
			set { SetValue(LegendLabelColorProperty, value); }
		}

		/// <summary>
		/// defaultValueCreator runs per chart, so each chart starts with its own empty collection
		/// rather than one shared default instance.
		/// </summary>
		public static readonly BindableProperty TempSeriesProperty =
			BindableProperty.Create(
				propertyName:nameof(TempSeries),
				returnType:typeof(ObservableCollection<ClimateChartSeries>),
				declaringType:typeof(ClimateChart),
				defaultValueCreator:bindable => new ObservableCollection<ClimateChartSeries>(),
				defaultBindingMode:BindingMode.OneWay,
				propertyChanged:SeriesCollectionChanged
			);
		public ObservableCollection<ClimateChartSeries> TempSeries {
			get { return (ObservableCollection<ClimateChartSeries>)GetValue(TempSeriesProperty); }
			set { SetValue(TempSeriesProperty, value); }
		}
		public static readonly BindableProperty RhSeriesProperty =
			BindableProperty.Create(
				propertyName:nameof(RhSeries),
				returnType:typeof(ObservableCollection<ClimateChartSeries>),
				declaringType:typeof(ClimateChart),
				defaultValueCreator:bindable => new ObservableCollection<ClimateChartSeries>(),
				defaultBindingMode:BindingMode.OneWay,
				propertyChanged:SeriesCollectionChanged
			);
		public ObservableCollection<ClimateChartSeries> RhSeries {
			get { return (ObservableCollection<ClimateChartSeries>)GetValue(RhSeriesProperty); }
			set { SetValue(RhSeriesProperty, value); }
		}
		/// <summary>
		/// Shared property-changed handler for TempSeries and RhSeries. The outgoing collection is
		/// unsubscribed and its series lose their owner and binding context. Each series in the
		/// incoming collection gets a weak owner reference, which does not keep the chart alive,
		/// and the chart's current binding context.
		/// </summary>
		static void SeriesCollectionChanged(BindableObject obj, object old_value, object new_value) {
			var self = (ClimateChart)obj;
			if (old_value is ObservableCollection<ClimateChartSeries> oldVal) {
				oldVal.CollectionChanged -= self.SeriesCollectionChanged;
				foreach (ClimateChartSeries series in oldVal) {
					series.Owner = null;
					series.BindingContext = null;
				}
			}
			if (new_value is ObservableCollection<ClimateChartSeries> newVal) {
				foreach (ClimateChartSeries series in newVal) {
					series.Owner = new System.WeakReference<ClimateChart>(self);
					series.BindingContext = self.BindingContext;
				}
				newVal.CollectionChanged += self.SeriesCollectionChanged;
			}
			self.InvalidateSurface();
		}
		/// <summary>
		/// Links added items the same way as the static handler. Removed items are not touched
		/// here. Any change, including removals and resets, still triggers a redraw.
		/// </summary>
		void SeriesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			if (e.NewItems != null) {
				foreach (ClimateChartSeries series in e.NewItems) {
					series.Owner = new System.WeakReference<ClimateChart>(this);
					series.BindingContext = this.BindingContext;
				}
			}
			InvalidateSurface();
		}

		/// <summary>
		/// Lazily yields temperature series that are visible, have a data source and hold at least
		/// one point. Each Any() or foreach walks the collection again, so the result reflects the
		/// current state every time.
		/// </summary>
		IEnumerable<ClimateChartSeries> VisibleTempSeries {
			get {
				if (TempSeries != null) {
					foreach (var series in TempSeries) {
						if (series.IsVisible && series.DataSource != null && series.DataPoints.Any()) {
							yield return series;
						}
					}
				}
			}
		}
		IEnumerable<ClimateChartSeries> VisibleRhSeries {
			get {
				if (RhSeries != null) {
					foreach (var series in RhSeries) {
						if (series.IsVisible && series.DataSource != null && series.DataPoints.Any()) {
							yield return series;
						}
					}
				}
			}
		}
		/// <summary>
		/// Temperature series come first, then humidity series. This order fixes the legend order,
		/// and both paint and layout loops walk it identically.
		/// </summary>
		IEnumerable<ClimateChartSeries> VisibleSeries { get { return Enumerable.Concat(VisibleTempSeries, VisibleRhSeries); } }

		/// <summary>
		/// When false, ComputeLegendLayout collapses the legend to a zero-height strip at the
		/// bottom, so the axes and plot use the full height.
		/// </summary>
		public static readonly BindableProperty ShowLegendProperty =
			BindableProperty.Create(
				propertyName:nameof(ShowLegend),
				returnType:typeof(bool),
				declaringType:typeof(ClimateChart),
				defaultValue:true,
				defaultBindingMode:BindingMode.OneWay
			);
		public bool ShowLegend {
			get { return (bool)GetValue(ShowLegendProperty); }
			set { SetValue(ShowLegendProperty, value); }
		}

		public static readonly BindableProperty FromDTProperty =
			BindableProperty.Create(
				propertyName:nameof(FromDT),
				returnType:typeof(DateTime?),
				declaringType:typeof(ClimateChart),
				defaultBindingMode:BindingMode.OneWay
			);
		public DateTime? FromDT {
			get { return (DateTime?)GetValue(FromDTProperty); }
			set { SetValue(FromDTProperty, value); }
		}

		public static readonly BindableProperty ToDTProperty =
			BindableProperty.Create(
				propertyName:nameof(ToDT),
				returnType:typeof(DateTime?),
				declaringType:typeof(ClimateChart),
				defaultBindingMode:BindingMode.OneWay
			);
		public DateTime? ToDT {
			get { return (DateTime?)GetValue(ToDTProperty); }
			set { SetValue(ToDTProperty, value); }
		}

		//
		// Optional fixed temperature axis limits
		//
		public static readonly BindableProperty MinTempProperty =
			BindableProperty.Create(
				propertyName:nameof(MinTemp),
				returnType:typeof(float?),
				declaringType:typeof(ClimateChart),
				defaultBindingMode:BindingMode.OneWay
			);
		public float? MinTemp {
			get { return (float?)GetValue(MinTempProperty); }
			set { SetValue(MinTempProperty, value); }
		}

		public static readonly BindableProperty MaxTempProperty =
			BindableProperty.Create(
				propertyName:nameof(MaxTemp),
				returnType:typeof(float?),
				declaringType:typeof(ClimateChart),
				defaultBindingMode:BindingMode.OneWay
			);
		public float? MaxTemp {
			get { return (float?)GetValue(MaxTempProperty); }
			set { SetValue(MaxTempProperty, value); }
		}

		//
		// Optional fixed relative humidity axis limits
		//
		public static readonly BindableProperty MinRhProperty =
			BindableProperty.Create(
				propertyName:nameof(MinRh),
				returnType:typeof(float?),
				declaringType:typeof(ClimateChart),
				defaultBindingMode:BindingMode.OneWay
			);
		public float? MinRh {
			get { return (float?)GetValue(MinRhProperty); }
			set { SetValue(MinRhProperty, value); }
		}
		public static readonly BindableProperty MaxRhProperty =
			BindableProperty.Create(
				propertyName:nameof(MaxRh),
				returnType:typeof(float?),
				declaringType:typeof(ClimateChart),
				defaultBindingMode:BindingMode.OneWay
			);
		public float? MaxRh {
			get { return (float?)GetValue(MaxRhProperty); }
			set { SetValue(MaxRhProperty, value); }
		}

		public static readonly BindableProperty TargetTempValueProperty =
			BindableProperty.Create(
				propertyName:nameof(TargetTempValue),
				returnType:typeof(float?),
				declaringType:typeof(ClimateChart),
				defaultBindingMode:BindingMode.OneWay
			);
			
		public float? TargetTempValue {
			get { return (float?)GetValue(TargetTempValueProperty); }
			set { SetValue(TargetTempValueProperty, value); }
		}


#endregion
#region Overrides

		/// <summary>
		/// Pushes the chart's new binding context down to every series in both collections, so
		/// series bindings resolve against the same object as the chart.
		/// </summary>
		protected override void OnBindingContextChanged() {
			base.OnBindingContextChanged();
			if (TempSeries != null) {
				foreach (ClimateChartSeries series in TempSeries) {
					series.BindingContext = this.BindingContext;
				}
			}
			if (RhSeries != null) {
				foreach (ClimateChartSeries series in RhSeries) {
					series.BindingContext = this.BindingContext;
				}
			}
		}

		/// <summary>
		/// Rebuilds all seven paints from the current colour and size properties on every Paint
		/// call, so property changes show on the next redraw. Text paints fill and line paints
		/// stroke at one pixel.
		/// </summary>
		void CreatePaints() {
			SKPaint TextPaint(Color color, float size) {
				return new SKPaint() {
					Style = SKPaintStyle.Fill,
					Color = color.ToSKColor(),
					Typeface = SKTypeface.Default,
					TextSize = size,
					IsAntialias = true,
					IsAutohinted = true
				};
			}
			SKPaint LinePaint(Color color) {
				return new SKPaint() {
					Style = SKPaintStyle.Stroke,
					Color = color.ToSKColor(),
					StrokeWidth = 1,
					IsAntialias = true,
				};
			}

			labelTextPaint = TextPaint(LegendLabelColor, LegendTextSize);
			xTextPaint = TextPaint(DateAxisColor, TickLabelSize);
			y1TextPaint = TextPaint(TempAxisColor, TickLabelSize);
			y2TextPaint = TextPaint(RhAxisColor, TickLabelSize);

			xLinePaint = LinePaint(DateAxisColor);
			y1LinePaint = LinePaint(TempAxisColor);
			y2LinePaint = LinePaint(RhAxisColor);
		}
		SKPaint labelTextPaint;
		SKPaint xTextPaint;
		SKPaint y1TextPaint;
		SKPaint y2TextPaint;
		SKPaint xLinePaint;
		SKPaint y1LinePaint;
		SKPaint y2LinePaint;

		int legendColumns;
		int legendRows;
		float legendStrideX;
		float legendStrideY;
		SKRect legendRect;
		
		/// <summary>
		/// Lays the legend out as a grid of equal cells sized to the widest and tallest label. For
		/// example, with Width 300, a widest label of 60 and LegendTextSize 12, a cell needs 74 and
		/// columns = floor(300/76) = 3. Five items then need two rows, and each cell is 100 wide.
		/// </summary>
		void ComputeLegendLayout() {
			//
			// Put all the legend items in cells
			//
			if (!ShowLegend) {
				// Zero height at the bottom edge, so legendRect.Top equals Height for the axis
				// layout.
				legendRect = new SKRect(1, (float)Height, (float)Width-1, (float)Height);
				return;
			}
			float maxWidth = 0;
			float maxHeight = 0;
			int itemCount = 0;

			SKRect bounds = new SKRect();
			foreach (var series in VisibleSeries) {
				labelTextPaint.MeasureText(series.Label, ref bounds);
				maxWidth = Math.Max(maxWidth, bounds.Width);
				maxHeight = Math.Max(maxHeight, bounds.Height);
				++itemCount;
			}

			// Adds room for the circular marker drawn left of each label, plus a small gap.
			maxWidth += LegendTextSize + 2;
			legendColumns = (int)Math.Floor(Width / (maxWidth + 2));
			// A view narrower than one cell floors to zero columns. The clamp keeps at least one
			// column, which also prevents division by zero in the row count and in PaintLegend.
			if (legendColumns <= 0) legendColumns = 1;
			legendRows = itemCount / legendColumns;
			// Rounds the row count up when items do not fill the last row evenly.
			if (legendColumns * legendRows < itemCount) ++legendRows;
			legendStrideX = (float)Width / legendColumns;
			legendStrideY = maxHeight + 2;

			// The legend sits flush with the bottom, one row stride per row.
			legendRect = new SKRect(
				1,
				(float)Height - legendStrideY * legendRows + 1,
				(float)Width - 1,
				(float)Height - 1);
		}
		
		SKRect xRect;
		SKRect y1Rect;
		SKRect y2Rect;
		SKRect plotRect;
		float xHeight;
		float y1Width;
		float y2Width;

		float xMin;
		float xMax;
		int xTickCount;
		float xTickInterval;
		readonly float[] y1IntervalHints = new float[] { 10, 5, 2, 1 };
		float y1Min;
		float y1Max;
		int y1TickCount;
		float y1TickInterval;
		/// <summary>
		/// The humidity axis always spans 0 to 100, whatever the data holds.
		/// </summary>
		const float y2Min = 0;
		const float y2Max = 100;
		readonly float[] y2IntervalHints = new float[] { 50, 25, 20, 10, 5 };
		int y2TickCount;
		float y2TickInterval;

		/// <summary>
		/// Measures the axes and splits the area above the legend into the plot rectangle and three
		/// bands around it: left axis, right axis and bottom axis. availHeight is the space left
		/// after the bottom tick and label band.
		/// </summary>
		void ComputeAxisLayout() {
			SKRect size = new SKRect();
			float availHeight = legendRect.Top - 2 - TickSize - TickLabelSize - 2;

			///
			/// RH (Y2)
			///
			if (!VisibleRhSeries.Any()) {
				y2Width = 0;
				y2Rect = new SKRect();
			} else {
				// "100" is the widest label on a 0 to 100 axis, so it sets the right band's width.
				y2TextPaint.MeasureText("100", ref size);
				y2Width = size.Width + TickSize + 2;
				// Falls back to two ticks, 0 and 100, if even the coarsest hint is too dense.
				y2TickCount = 2;
				y2TickInterval = y2Max;
				// Tries intervals from coarsest to finest and keeps the last one whose spacing
				// exceeds twice the label size. With availHeight 200 and TickLabelSize 10,
				// intervals 50, 25 and 20 give spacings 100, 50 and 40 and are accepted. Interval
				// 10 gives 20 and stops the loop, leaving 6 ticks at 20.
				foreach (var interval in y2IntervalHints) {
					int n = 1 + (int)Math.Round(y2Max / (double)interval);
					if (availHeight / (n - 1) <= TickLabelSize * 2) {
						break;
					}
					y2TickCount = n;
					y2TickInterval = interval;
				}
			}

			///
			/// Temp (Y1)
			///
			if (!VisibleTempSeries.Any()) {
				y1Width = 0;
				y1Rect = new SKRect();
			} else {
				var temps = VisibleTempSeries.SelectMany(s => s.DataPoints).Select(p => p.Value).ToList();
				float min = (float)temps.Min();
				float max = (float)temps.Max();
				// Snaps to whole degrees outward. For example, data from 18.4 to 23.7 gives an
				// axis of 18 to 24.
				y1Min = (float)Math.Floor(min);
				y1Max = (float)Math.Ceiling(max);
				// Flat data, such as every point at 20, would give a zero span. Widening it by one
				// degree keeps the divisions in PaintYAxis and PaintSeries finite.
				if (y1Max <= y1Min) y1Max = y1Min + 1;
				// The temperature axis gets only two ticks, at its bottom and top, and the band is
				// as wide as the wider of those labels.
				y1TickCount = 2;
				y1TickInterval = y1Max - y1Min;
				y1Width = TickSize + 2;
				for (int i = 0; i < y1TickCount; ++i) {
					var value = y1Min + i * y1TickInterval;
					y1TextPaint.MeasureText(value.ToString("F0"), ref size);
					y1Width = Math.Max(y1Width, size.Width + TickSize + 2);
				}
			}

			///
			/// Dates (X)
			///
			var timestamps = VisibleSeries.SelectMany(s => s.DataPoints).Select(p => p.DT.ToUnixMs()).ToList();
			xMin = (float)timestamps.Min();
			xMax = (float)timestamps.Max();
			xHeight = TickSize + TickLabelSize + 2;

			// The plot fills the space between the two vertical bands, from the top edge down to
			// the bottom axis band above the legend.
			plotRect = new SKRect(
				1 + y1Width,
				1,
				(float)Width - 1 - y2Width,
				legendRect.Top - xHeight
				);
			xRect = new SKRect(
				1,
				plotRect.Bottom,
				(float)Width - 1,
				legendRect.Top);
			y1Rect = new SKRect(
				1,
				plotRect.Top,
				plotRect.Left,
				plotRect.Bottom);
			y2Rect = new SKRect(
				plotRect.Right,
				plotRect.Top,
				(float)Width - 1,
				plotRect.Bottom);
		}

		/// <summary>
		/// Fills legend cells row by row in VisibleSeries order. Each label is centred vertically
		/// in its row, and a circle marker sits in the space reserved to its left.
		/// </summary>
		void PaintLegend(SKCanvas canvas) {
			SKRect bounds = new SKRect();
			int itemIndex = 0;
			foreach (var series in VisibleSeries) {
				int row = itemIndex / legendColumns;
				int column = itemIndex % legendColumns;
				++itemIndex;

				float x = legendRect.Left + legendStrideX * column;
				float y = legendRect.Top + legendStrideY * (row + 0.5f);
				labelTextPaint.MeasureText(series.Label, ref bounds);
				// Subtracting bounds.Left cancels the glyph's left bearing, so the visible text
				// starts just after the marker space. Subtracting MidY centres the text on the row
				// line.
				float tx = x + LegendTextSize + 1 - bounds.Left;
				float ty = y - bounds.MidY;
				canvas.DrawText(series.Label, tx, ty, labelTextPaint);

				float tickX = x + LegendTextSize / 3 + 2;
				float tickY = y;
				float r = LegendTextSize / 3;
				canvas.DrawCircle(tickX, tickY, r, xLinePaint);
			}
		}

		void PaintXAxis(SKCanvas canvas) {
			canvas.DrawLine(plotRect.Left, plotRect.Bottom, plotRect.Right, plotRect.Bottom, xLinePaint);
		}
		
		/// <summary>
		/// Groups the settings of one vertical axis. dx is the side its ticks and labels extend
		/// toward: -1 for the left axis, +1 for the right.
		/// </summary>
		class YAxis {
			public float dx;
			public float valueMin;
			public float valueMax;
			public float axisMin;
			public float axisMax;
			public int tickCount;
			public float tickInterval;
			public SKPaint textPaint;
			public SKPaint linePaint;
		}

		YAxis y1Axis = new YAxis() { dx = -1 };
		YAxis y2Axis = new YAxis() { dx = 1 };
		/// <summary>
		/// Draws one vertical axis line with its ticks and labels. Values map linearly from min at
		/// plotRect.Bottom to max at plotRect.Top. With min 0, max 100 and a height of 200, the
		/// tick for 20 lands 40 pixels above the bottom.
		/// </summary>
		void PaintYAxis(
			SKCanvas canvas,
			float x,
			float dx,
			float min,
			float max,
			int ticks,
			float interval,
			SKPaint line_paint,
			SKPaint text_paint
		) {
			canvas.DrawLine(x, plotRect.Top, x, plotRect.Bottom, line_paint);
			SKRect size = new SKRect();
			for (int i = 0; i < ticks; ++i) {
				float v = min + interval * i;
				float y = plotRect.Bottom - (v - min) / (max - min) * plotRect.Height;
				canvas.DrawLine(x, y, x+TickSize*dx, y, line_paint);
 				var text = v.ToString("F0");
				text_paint.MeasureText(text, ref size);
				// Places the label's near edge TickSize + 2 beyond the axis. For dx = 1 the text
				// starts that far to the right, and for dx = -1 it ends that far to the left,
				// whatever its width.
				float tx = x + (TickSize + 2) * dx - size.MidX + size.Width * dx / 2;
				float ty = y - size.MidY;
				// The bottom label is raised and the top label lowered by half their height, so
				// neither overhangs the plot's vertical span.
				if (i == 0) {
					ty -= size.Height / 2;
				}
				else if (i == ticks - 1) {
					ty += size.Height / 2;
				}
				canvas.DrawText(text, tx, ty, text_paint);
			}
		}

		/// <summary>
		/// Draws one series as a single connected path in DataPoints order. A null or empty dash
		/// array from the line pattern gives a solid line.
		/// </summary>
		void PaintSeries(SKCanvas canvas, ClimateChartSeries series, float axis_min, float axis_max) {
			var dashes = series.LinePattern.GetStrokeDashArray();
			var paint = new SKPaint() {
				Style = SKPaintStyle.Stroke,
				Color = series.Color.ToSKColor(),
				StrokeWidth = 1,
				IsAntialias = true,
				PathEffect = dashes?.Length > 0 ? SKPathEffect.CreateDash(dashes.Select(d => (float)d).ToArray(), 0) : null,
			};
			var path = new SKPath();
			foreach (var point in series.DataPoints) {
				// Time runs from xMin at plotRect.Left to xMax at plotRect.Right; the value is
				// mapped onto the axis as PaintYAxis maps its ticks.
				float x = plotRect.Left + (float)((point.DT.ToUnixMs() - xMin) / (xMax - xMin)) * plotRect.Width;
				float y = plotRect.Bottom - ((float)point.Value - axis_min) / (axis_max - axis_min) * plotRect.Height;
				if (path.IsEmpty) {
					path.MoveTo(x, y);
				} else {
					path.LineTo(x, y);
				}
			}
			canvas.DrawPath(path, paint);
		}

		/// <summary>
		/// Draws nothing when no series is visible. Paints must exist before layout, because both
		/// layout steps measure text with them. The legend layout must come before the axis layout,
		/// because the axes stop at legendRect.Top. Series are drawn last so their lines sit over
		/// the axes.
		/// </summary>
		protected override void Paint(SKCanvas canvas) {
			if (!VisibleSeries.Any()) {
				return;
			}
			CreatePaints();
			ComputeLegendLayout();
			ComputeAxisLayout();

			PaintXAxis(canvas);
			PaintYAxis(canvas, plotRect.Left, -1, y1Min, y1Max, y1TickCount, y1TickInterval, y1LinePaint, y1TextPaint);
			PaintYAxis(canvas, plotRect.Right, 1, y2Min, y2Max, y2TickCount, y2TickInterval, y2LinePaint, y2TextPaint);

			PaintLegend(canvas);

			foreach (var series in VisibleTempSeries) {
				PaintSeries(canvas, series, y1Min, y1Max);
			}
			foreach (var series in VisibleRhSeries) {
				PaintSeries(canvas, series, y2Min, y2Max);
			}
		}

#endregion
#region Config

		private static readonly float[] INTERVAL_HINTS = { 50, 25, 20, 10, 5, 2, 1 };
#endregion
	}
}
