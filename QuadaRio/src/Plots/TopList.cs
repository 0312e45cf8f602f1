/*
 * Draws a horizontal ranked bar chart of arbitrary objects, reading each item's label and number
 * by reflection from the property names held in NameProperty and ValueProperty.
 * YieldExtractedItems turns Items into (name, value) pairs in their original order, and Paint lays
 * out a tick axis across the right half of the view with one row per pair below it. In each row
 * the label is right-aligned against the centre and a coloured bar grows rightwards from the
 * centre. An optional TargetValue widens the axis and adds a vertical marker line. Any bindable
 * property change repaints the whole surface.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace QuadaRio.Plots
{
    public class TopList : PlotBase
    {
        /// <summary>
        /// Items may hold objects of any type; the objects are read through reflection rather than
        /// through a common interface.
        /// </summary>
        public static readonly BindableProperty ItemsProperty = BindableProperty.Create(nameof(Items), typeof(IEnumerable), typeof(TopList), null, BindingMode.OneWay, null, null, null, null);

        public IEnumerable Items { get => (IEnumerable)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }

        /// <summary>
        /// Names the property read from each item for its row label; the default is "Name".
        /// </summary>
        public static readonly BindableProperty NamePropertyProperty = BindableProperty.Create(nameof(NameProperty), typeof(string), typeof(TopList), "Name", BindingMode.OneWay, null, null, null, null);

        public string NameProperty { get => (string)GetValue(NamePropertyProperty); set => SetValue(NamePropertyProperty, value); }

        /// <summary>
        /// Names the property read from each item for its bar length; the value must convert to
        /// double or the item is skipped.
        /// </summary>
        public static readonly BindableProperty ValuePropertyProperty = BindableProperty.Create(nameof(ValueProperty), typeof(string), typeof(TopList), "Value", BindingMode.OneWay, null, null, null, null);

        public string ValueProperty { get => (string)GetValue(ValuePropertyProperty); set => SetValue(ValuePropertyProperty, value); }

        public static readonly BindableProperty ColorsProperty = BindableProperty.Create(nameof(Colors), typeof(Color[]), typeof(TopList), null, BindingMode.OneWay, null, null, null, null);

        public Color[] Colors { get => (Color[])GetValue(ColorsProperty); set => SetValue(ColorsProperty, value); }

        /// <summary>
        /// The default is the platform's named "Small" font size, resolved once when the class is
        /// loaded.
        /// </summary>
        public static readonly BindableProperty TickTextSizeProperty = BindableProperty.Create(nameof(TickTextSize), typeof(double), typeof(TopList), new FontSizeConverter().ConvertFromInvariantString("Small"), BindingMode.OneWay, null, null, null, null);

        [TypeConverter(typeof(FontSizeConverter))]
        public double TickTextSize { get => (double)GetValue(TickTextSizeProperty); set => SetValue(TickTextSizeProperty, value); }

        public static readonly BindableProperty LabelTextSizeProperty = BindableProperty.Create(nameof(LabelTextSize), typeof(double), typeof(TopList), new FontSizeConverter().ConvertFromInvariantString("Body"), BindingMode.OneWay, null, null, null, null);

        [TypeConverter(typeof(FontSizeConverter))]
        public double LabelTextSize { get => (double)GetValue(LabelTextSizeProperty); set => SetValue(LabelTextSizeProperty, value); }

        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(TopList), new Thickness(5), BindingMode.OneWay, null, null, null, null);

        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

        /// <summary>
        /// When set, the axis is widened to include this value and a vertical line is drawn at it
        /// across all rows.
        /// </summary>
        public static readonly BindableProperty TargetValueProperty = BindableProperty.Create(nameof(TargetValue), typeof(float?), typeof(TopList), null, BindingMode.OneWay, null, null, null, null);

        public float? TargetValue { get => (float?)GetValue(TargetValueProperty); set => SetValue(TargetValueProperty, value); }

        public TopList()
        {
            // Links Colors to the "TemperatureColors" resource key, so the bar palette follows
            // that resource when it changes.
            SetDynamicResource(ColorsProperty, "TemperatureColors");
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Every property change, including those from the base class, triggers a full redraw.
            InvalidateSurface();
        }

        private IEnumerable<(string Name, double Value)> YieldExtractedItems()
        {
            if (Items is null)
                yield break;

            foreach (var item in Items)
            {
                if (item is null)
                    continue;

                var itemType = item.GetType();

                // A missing name property or a null value gives an empty label rather than
                // dropping the item.
                var name = itemType.GetProperty(NameProperty)?.GetValue(item)?.ToString() ?? "";

                var valuesProp = itemType.GetProperty(ValueProperty)?.GetValue(item);

                double value;

                try
                {
                    value = Convert.ToDouble(valuesProp);
                }
                catch (Exception)
                {
                    continue;
                }

                yield return (name, value);
            }
        }

        protected override void Paint(SKCanvas canvas)
        {
            var elements = YieldExtractedItems().ToArray();

            // With no usable items nothing is drawn, which also avoids dividing by zero in the row
            // height.
            if (elements.Length == 0)
                return;

            var labelPaint = new SKPaint()
            {
                Color = TextColor.ToSKColor(),
                Typeface = SKTypeface.Default,
                TextSize = (float)TickTextSize,
                IsAntialias = true,
                IsAutohinted = true,
                Style = SKPaintStyle.Fill
            };

            var elementLabelPaint = new SKPaint()
            {
                Color = TextColor.ToSKColor(),
                Typeface = SKTypeface.Default,
                TextSize = (float)LabelTextSize,
                IsAntialias = true,
                IsAutohinted = true,
                Style = SKPaintStyle.Fill
            };

            var linePaint = new SKPaint()
            {
                Color = TextColor.ToSKColor(),
                StrokeWidth = 1,
                Style = SKPaintStyle.Stroke
            };


            var padding = Padding;

            float spacing = 5;

            float centerX = (float)Width / 2;
            float leftX = (float)padding.Left;
            float rightX = (float)(Width - padding.Right);
            // The axis line sits one tick-label height, plus padding and spacing, below the top so
            // the tick numbers fit above it.
            float topY = labelPaint.TextSize + (float)padding.Top + spacing;

            // Height is shared equally among rows after removing the header, one spacing gap per
            // row and the bottom padding.
            var rowHeight = ((float)Height - topY - (spacing * elements.Length) - (float)padding.Bottom) / elements.Length;

            var lowValue = elements.Min(tuple => tuple.Value);
            var highValue = elements.Max(tuple => tuple.Value);

            var range = highValue - lowValue;

            int intervals = 5;
            // Ticks are 5 apart, or 2 apart when values span less than 10.
            if (range < 10)
                intervals = 2;

            // Bounds snap outward to tick multiples. Example: values 3 and 17 give range 14, step
            // 5, bounds 0 and 20, ticks 0, 5, 10, 15, 20.
            float minimumValue = (float)Math.Floor(lowValue / intervals) * intervals;
            float maximumValue = (float)Math.Ceiling(highValue / intervals) * intervals;

            // A bound within a tenth of a step of the data gets an extra step of room. Example:
            // values 10 and 15 give step 2 and bounds 10 and 16; 10 touches the lower bound, so it
            // becomes 8. This also keeps the span non-zero when all values are equal.
            if (lowValue - minimumValue <= (intervals * 0.1))
                minimumValue -= intervals;

            if (maximumValue - highValue <= (intervals * 0.1))
                maximumValue += intervals;

            if (TargetValue.HasValue)
            {
                minimumValue = Math.Min(minimumValue, TargetValue.Value);
                maximumValue = Math.Max(maximumValue, TargetValue.Value);
            }

            canvas.DrawLine(centerX, topY, rightX, topY, linePaint);

            // The 0.001 tolerance lets the last tick be drawn despite float rounding in the
            // repeated additions.
            for (var value = minimumValue; value <= maximumValue + 0.001; value += intervals)
            {
                var fraction = (value - minimumValue) / (maximumValue - minimumValue);

                var x = centerX + ((rightX - centerX) * fraction);

                canvas.DrawLine(x, topY - 4, x, topY, linePaint);

                var text = string.Format("{0:F0}", value);

                var width = labelPaint.MeasureText(text);

                canvas.DrawText(
                    text,
                    x - (fraction * width),
                    topY - 5,
                    labelPaint);
            }

            for (var idx = 0; idx < elements.Length; idx++)
            {
                var (Name, Value) = elements[idx];

                // Because minimumValue never exceeds the smallest value, x is never left of
                // centre, so bars extend rightwards.
                float fraction = ((float)Value - minimumValue) / (maximumValue - minimumValue);

                var x = centerX + ((rightX - centerX) * fraction);

                float y = topY + spacing + ((rowHeight + spacing) * idx);
                var bottomY = y + rowHeight;

                var labelBounds = new SKRect(leftX, y, centerX - spacing, bottomY);
                var barBounds = new SKRect(centerX, y, x, bottomY);

                var text = Name;

                // BreakText gives how many characters fit the label column. If the name is cut and
                // more than three fit, two more are dropped and "..." is added (a fit of 10
                // becomes 8 characters plus "..."); otherwise the text is cut at the fit.
                var count = (int)elementLabelPaint.BreakText(text, labelBounds.Width);
                if (count < text.Length && count > 3)
                {
                    count -= 2;
                    text = (text.Substring(0, count)) + "...";
                }
                else
                {
                    text = text.Substring(0, count);
                }

                var measuredWidth = elementLabelPaint.MeasureText(text);

                // Right-aligns the label against the gap before the centre, but never starts it
                // left of the padding.
                var labelX = Math.Max(labelBounds.Right - measuredWidth, labelBounds.Left);
                // Half the text size below the row's middle puts the baseline so the text sits
                // roughly centred in the row.
                var labelY = labelBounds.MidY + (elementLabelPaint.TextSize / 2);

                // The bar colour is taken from Colors for this value on a fixed 0 to 30 scale,
                // regardless of the axis bounds.
                var labelColor = ComputeColor((float)Value, 0.0f, 30.0f, Colors);

                var barPaint = new SKPaint()
                {
                    Style = SKPaintStyle.Fill,
                    Color = labelColor
                };

                canvas.DrawText(text, labelX, labelY, elementLabelPaint);
                canvas.DrawRect(barBounds, barPaint);
            }

            if (TargetValue.HasValue)
            {
                // Uses the same mapping as the bars, and the axis bounds already include the
                // target, so the line falls within the bar area.
                float fraction = (TargetValue.Value - minimumValue) / (maximumValue - minimumValue);

                var x = centerX + ((rightX - centerX) * fraction);

                canvas.DrawLine(x, topY, x, (float)(Height - padding.Bottom), linePaint);
            }
        }
    }
}
