/*
 * Groups IValueItem values into equal-width bins and draws them on a SkiaSharp canvas as a bar
 * histogram, with a count axis on the left and value labels along the bottom. Each Paint calls
 * ComputeBins first. ComputeBins fixes the value range and interval, writes every item's BinIndex
 * and fills the bins array; Paint then sizes the bars and stores each non-empty bar's rectangle.
 * OnTouch reads those stored rectangles to raise BinTapped with the tapped bin's items. Any
 * property change invalidates the surface, so everything is recomputed on the next paint.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System.Runtime.CompilerServices;

namespace QuadaRio.Plots
{
    public class HistogramChart : PlotBase
    {

        public static readonly BindableProperty ValuesProperty = BindableProperty.Create(
            "Values",
            typeof(IValueItem[]),
            typeof(HistogramChart),
            defaultValue: null);

        public static readonly BindableProperty ColorsProperty = BindableProperty.Create(
            "Colors",
            typeof(Color[]),
            typeof(HistogramChart),
            defaultValue: null);

        /// <summary>
        /// Defaults to 0.0, so the range starts at zero unless this is set to null, in which case
        /// the floor of the smallest value is used.
        /// </summary>
        public static readonly BindableProperty MinValueProperty = BindableProperty.Create(
            "MinValue",
            typeof(double?),
            typeof(HistogramChart),
            defaultValue: 0.0);

        /// <summary>
        /// Null means the ceiling of the largest value is used.
        /// </summary>
        public static readonly BindableProperty MaxValueProperty = BindableProperty.Create(
            "MaxValue",
            typeof(double?),
            typeof(HistogramChart),
            defaultValue: null);

        /// <summary>
        /// Null means one tenth of the range, rounded up to a whole number of at least 1.
        /// </summary>
        public static readonly BindableProperty IntervalProperty = BindableProperty.Create(
            "Interval",
            typeof(double?),
            typeof(HistogramChart),
            defaultValue: null);

        public static readonly BindableProperty LabelIntervalProperty = BindableProperty.Create(
            "LabelInterval",
            typeof(int),
            typeof(HistogramChart),
            defaultValue: 1);

        public static readonly BindableProperty WrongLabelsProperty = BindableProperty.Create(
            "WrongLabels",
            typeof(bool),
            typeof(HistogramChart),
            defaultValue: false);

        /// <summary>
        /// When true, values outside the range are clamped into the first or last bin; when false
        /// they keep an out-of-range BinIndex and fall in no bin.
        /// </summary>
        public static readonly BindableProperty ShowOverUnderProperty = BindableProperty.Create(
            "ShowOverUnder",
            typeof(bool),
            typeof(HistogramChart),
            defaultValue: true);

        public static readonly BindableProperty ShowSpreadLabelsProperty = BindableProperty.Create(
            "ShowSpreadLabels",
            typeof(bool),
            typeof(HistogramChart),
            defaultValue: false);

        public interface IValueItem
        {
            double Value { get; }
            /// <summary>
            /// Written by ComputeBins on every paint; it can be below 0 or at least the bin count
            /// when ShowOverUnder is false.
            /// </summary>
            int BinIndex { get; set; }
        }

        public IValueItem[] Values
        {
            get { return (IValueItem[])GetValue(ValuesProperty); }
            set { SetValue(ValuesProperty, value); }
        }

        public Color[] Colors
        {
            get { return (Color[])GetValue(ColorsProperty); }
            set { SetValue(ColorsProperty, value); }
        }

        public double? MinValue
        {
            get { return (double?)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public double? MaxValue
        {
            get { return (double?)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public double? Interval
        {
            get { return (double?)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }

        public int LabelInterval
        {
            get { return (int)GetValue(LabelIntervalProperty); }
            set { SetValue(LabelIntervalProperty, value); }
        }

        public bool WrongLabels
        {
            get { return (bool)GetValue(WrongLabelsProperty); }
            set { SetValue(WrongLabelsProperty, value); }
        }

        public bool ShowOverUnder
        {
            get { return (bool)GetValue(ShowOverUnderProperty); }
            set { SetValue(ShowOverUnderProperty, value); }
        }

        public bool ShowSpreadLabels
        {
            get { return (bool)GetValue(ShowSpreadLabelsProperty); }
            set { SetValue(ShowSpreadLabelsProperty, value); }
        }

        /// <summary>
        /// Every property change, including inherited ones, triggers a redraw.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            InvalidateSurface();
        }

        /// <summary>
        /// Raised on a press with the items of the first bin whose horizontal span contains the
        /// touch.
        /// </summary>
        public event Action<IValueItem[]> BinTapped;

        protected override void OnTouch(SKTouchEventArgs e)
        {
            if (e.ActionType == SKTouchAction.Pressed)
            {
                if (bins == null)
                    return;

                // The touch location is divided by PixelFactor before it is compared with binRect.
                float x = e.Location.X / PixelFactor;
                foreach (var bin in bins)
                {
                    // Only X is tested, so a press anywhere in a bar's column counts, including
                    // above the bar. Empty bins are never given a rectangle by Paint, so they keep
                    // a default one.
                    if (x >= bin.binRect.Left && x <= bin.binRect.Right)
                    {
                        BinTapped?.Invoke(bin.items);
                        return;
                    }
                }
            }
            else
            {
                base.OnTouch(e);
            }
        }

        struct Bin
        {
            public IValueItem[] items;
            public int count;
            public SKColor color;
            public SKRect binRect;
        }

        /// <summary>
        /// Rebuilt by every ComputeBins call; null when there are no values. OnTouch only sees the
        /// rectangles from the last paint.
        /// </summary>
        Bin[] bins = null;
        /// <summary>
        /// Set by ComputeBins and read by Paint to compute the axis labels.
        /// </summary>
        float actualMin;
        float actualMax;
        float actualInterval;

        void ComputeBins()
        {
            bins = null;

            IValueItem[] items = Values;
            if (items == null || items.Length == 0)
                return;

            // Всегда начинаем с отметки 0
            actualMin = (float)Math.Floor(MinValue ?? items.Min(item => item.Value));
            actualMax = (float)Math.Ceiling(MaxValue ?? items.Max(item => item.Value));
            // Forces the range to at least 1 so that diff, the interval and the bin count stay
            // positive.
            if (actualMax - actualMin < 1)
                actualMax = actualMin + 1;

            float diff = actualMax - actualMin;
            // A fractional Interval is rounded up, so an Interval of 0.5 becomes 1.
            actualInterval = (float)Math.Max(1, Math.Ceiling(Interval ?? diff / 10));

            // Максимум приходится на ровное число интервалов
            int count = (int)Math.Ceiling(diff / actualInterval);
            // Example: values 3.2 to 47.8 with the default MinValue give min 0 and max 48. The
            // interval is then ceil(4.8) = 5, the count is ceil(48 / 5) = 10, and the max is
            // stretched to 50.
            actualMax = actualMin + actualInterval * count;

            // Вычисляем индекс в бины
            foreach (var item in items)
            {
                int idx = (int)Math.Floor((item.Value - actualMin) / actualInterval);

                // A value exactly equal to actualMax gets index count, so it is binned only when
                // ShowOverUnder clamps it into the last bin.
                if (idx < 0 || idx >= count)
                {
                    if (ShowOverUnder)
                        idx = Math.Max(0, Math.Min(idx, count - 1));
                }

                item.BinIndex = idx;
            }

            // Расфасовка в бины
            bins = new Bin[count];
            for (int i = 0; i < count; i++)
            {
                // Scans all items once per bin, using the BinIndex values written above.
                IValueItem[] binItems = items.Where(item => item.BinIndex == i).ToArray();
                bins[i] = new Bin()
                {
                    items = binItems,
                    count = binItems.Length,
                    color = ComputeColor(i, 0, count - 1, Colors)
                };
            }
        }

        protected override void Paint(SKCanvas canvas)
        {
            ComputeBins();

            if (bins == null)
                return;

            SKPaint fillPaint = new SKPaint()
            {
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            SKPaint gridPaint = new SKPaint()
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
                BlendMode = SKBlendMode.Clear
            };
            SKPaint textLinesPaint = new SKPaint()
            {
                Color = TextColor.ToSKColor(),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
                IsAntialias = true
            };
            SKPaint textPaint = new SKPaint()
            {
                Color = TextColor.ToSKColor(),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
                IsAutohinted = true,
                Typeface = SKTypeface.Default,
                TextSize = 15,
            };
            SKRect txtSize = new SKRect();

            // Рамка
            int maxCount = bins.Max(bin => bin.count);
            // The count axis uses steps of 2 below 10, steps of 10 above 50, and steps of 5
            // otherwise.
            int lineInterval = 5;
            if (maxCount < 10)
                lineInterval = 2;
            else if (maxCount > 50)
                lineInterval = 10;
            // The top is rounded up to a whole step, so a tallest bin of 23 with step 5 gives an
            // axis of 25.
            maxCount = (int)Math.Ceiling((double)maxCount / lineInterval) * lineInterval;
            textPaint.MeasureText(maxCount.ToString(), ref txtSize);
            float vsize = txtSize.Width;
            // The left margin fits the widest count label, which is the rounded maximum, plus
            // padding. The bottom leaves 25 px for the value labels.
            SKRect chartRect = new SKRect(5 + vsize + 5 + 3, 5, (float)Width - 5, (float)Height - 5 - 5 - 15);
            canvas.DrawLine(chartRect.Left - 1, chartRect.Bottom, chartRect.Left - 1, chartRect.Top, textLinesPaint);

            // The step is negative because larger counts sit higher on the canvas.
            float vstep = -chartRect.Height / maxCount;
            float lastBottom = (float)Height;
            for (int count = 0; count <= maxCount; count += lineInterval)
            {
                float y = chartRect.Bottom + vstep * count;
                canvas.DrawLine(chartRect.Left - 1 - 5, y, chartRect.Left - 1, y, textLinesPaint);
                string txt = count.ToString();
                textPaint.MeasureText(txt, ref txtSize);
                // Right-aligns the label 8 px left of the axis, allowing for the text's left
                // bearing, and centres it vertically on the tick.
                float x = chartRect.Left - 3 - 5 - txtSize.Left - txtSize.Width;
                float ytxt = y - txtSize.MidY;
                float bottom = ytxt + txtSize.Bottom;
                float top = ytxt + txtSize.Top;
                // Labels are drawn from the bottom up, and a label is skipped if it would overlap
                // the last one drawn. This thins the labels on short charts.
                if (bottom < lastBottom)
                {
                    canvas.DrawText(txt, x, ytxt, textPaint);
                    lastBottom = top;
                }
            }

            // Сами столбцы
            float binWidth = (chartRect.Width / bins.Length);
            for (int i = 0; i < bins.Length; i++)
            {
                // Empty bins get no rectangle, so OnTouch never matches them.
                if (bins[i].count == 0)
                    continue;
                float x = chartRect.Left + i * binWidth;
                float height = chartRect.Height * bins[i].count / maxCount;
                bins[i].binRect = new SKRect(x, chartRect.Bottom - height, x + binWidth, chartRect.Bottom);
                fillPaint.Color = bins[i].color;
                canvas.DrawRect(bins[i].binRect, fillPaint);
            }

            // Линии внутри
            for (int i = 0; i <= bins.Length; i++)
            {
                float x = chartRect.Left + chartRect.Width * i / bins.Length;
                // The Clear blend mode erases thin vertical gaps at each bin boundary, separating
                // adjacent bars. This must run after the bars are drawn.
                canvas.DrawLine(x, 0, x, (float)Height, gridPaint);
            }
            // The bottom axis is drawn after the gaps so they do not cut it.
            canvas.DrawLine(chartRect.Left - 1, chartRect.Bottom, chartRect.Right, chartRect.Bottom, textLinesPaint);

            // Подписи
            for (int i = 0; i < (WrongLabels ? bins.Length : bins.Length + 1); i++)
            {
                float x = chartRect.Left + chartRect.Width * ((WrongLabels ? i + 0.5f : i)) / bins.Length;
                canvas.DrawLine(x, chartRect.Bottom, x, chartRect.Bottom + 5, textLinesPaint);
                // Tick marks are always drawn, but only every LabelInterval-th tick gets text.
                if (i % LabelInterval == 0)
                {
                    // In both modes the label shows the bin's lower edge. Example: min 0 and
                    // interval 5 with 10 boundary labels give 0, 5, …, 50, shown as "-0" and "50+"
                    // when ShowSpreadLabels is on.
                    float xval = actualMin + actualInterval * i;
                    string labelTxt = string.Format("{0:F0}", xval);
                    if (ShowSpreadLabels)
                    {
                        if (i == 0)
                            labelTxt = "-" + labelTxt;
                        else if (i == (WrongLabels ? bins.Length : bins.Length + 1) - 1)
                            labelTxt = labelTxt + "+";
                    }

                    textPaint.MeasureText(labelTxt, ref txtSize);
                    // Places the text's top 2 px below the end of the tick.
                    float y = chartRect.Bottom + 5 - txtSize.Top + 2;
                    // In boundary mode, the first label starts at its tick and the last ends at
                    // its tick, keeping both inside the chart. All other labels, and every label
                    // in centred mode, are centred on their tick.
                    x += (!WrongLabels && i == 0) ? -txtSize.Left :
                        ((i == bins.Length) ? -(txtSize.Left + txtSize.Width) : -txtSize.MidX);
                    canvas.DrawText(labelTxt, x, y, textPaint);
                }
            }
        }
    }
}
