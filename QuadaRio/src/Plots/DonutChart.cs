/*
 * Draws a donut chart of bound items with SkiaSharp and lets the user select a slice by tapping
 * it. Changes to bindable properties go through UpdateSelectionState, which copies SelectedItem
 * into each item's Selected flag, and through UpdateChart, which re-runs LayoutItems and asks for
 * a redraw. LayoutItems turns the items into ItemDescription records that hold ready-made sector
 * paths, leader lines, label boxes and number anchors. Paint and OnTouch only read those records
 * and the shared centre and radius fields, so layout has to run before either of them gives a
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace QuadaRio.Plots
{
    public class DonutChart : PlotBase
    {
        /// <summary>
        /// Centre and outer radius are set by LayoutItems and later read by PaintItems and
        /// PaintTitle.
        /// </summary>
        private float centerX;
        private float centerY;
        private float circleRadius;
        /// <summary>
        /// Cleared and rebuilt on every layout, in slice order; painting and hit-testing both
        /// follow this order.
        /// </summary>
        private readonly List<ItemDescription> itemDescriptions = new List<ItemDescription>();

        public interface IItem
        {
            string Name { get; }

            float Value { get; }

            ICommand Command { get; }

            /// <summary>
            /// Written by UpdateSelectionState so that exactly the item equal to SelectedItem reads
            /// true.
            /// </summary>
            bool Selected { get; set; }

            ICommand NavigateTo { get; }
        }

        public DonutChart()
        {
            // Without touch events enabled, OnTouch would never run and slices could not be
            // selected.
            EnableTouchEvents = true;
            InputTransparent = false;
        }

        public static readonly BindableProperty ItemsProperty =
            BindableProperty.Create("Items", typeof(System.Collections.IEnumerable), typeof(DonutChart), null, propertyChanged: ItemsChanged);

        public System.Collections.IEnumerable Items
        {
            get { return (System.Collections.IEnumerable)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create("SelectedItem", typeof(IItem), typeof(DonutChart), null, propertyChanged: SelectedItemChanged);

        public IItem SelectedItem
        {
            get { return (IItem)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        private IItem[] CastItems()
        {
            // Elements that do not implement IItem are dropped, and a null Items gives an empty
            // array.
            return (Items?.Cast<object>().Select(i => i as IItem).Where(i => i != null) ?? Enumerable.Empty<IItem>()).ToArray();
        }

        public bool HasSelection
        {
            get { return SelectedItem != null; }
        }

        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create("Title", typeof(string), typeof(DonutChart), null, propertyChanged: GraphPropertyChanged);

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly BindableProperty TitleColorProperty =
            BindableProperty.Create("TitleColor", typeof(Color), typeof(DonutChart), Color.Black, propertyChanged: GraphPropertyChanged);

        public Color TitleColor
        {
            get { return (Color)GetValue(TitleColorProperty); }
            set { SetValue(TitleColorProperty, value); }
        }

        public static readonly BindableProperty ReferenceColorsProperty =
            BindableProperty.Create("ReferenceColors", typeof(Color[]), typeof(DonutChart), null, propertyChanged: GraphPropertyChanged);

        public Color[] ReferenceColors
        {
            get { return (Color[])GetValue(ReferenceColorsProperty); }
            set { SetValue(ReferenceColorsProperty, value); }
        }

        public static readonly BindableProperty AutoHideProperty =
            BindableProperty.Create("AutoHide", typeof(bool), typeof(DonutChart), false, propertyChanged: GraphPropertyChanged);

        public bool AutoHide
        {
            get { return (bool)GetValue(AutoHideProperty); }
            set { SetValue(AutoHideProperty, value); }
        }

        public static readonly BindableProperty MinArcLengthProperty =
            BindableProperty.Create("MinArcLength", typeof(double), typeof(DonutChart), 15.0, propertyChanged: GraphPropertyChanged);

        public double MinArcLength
        {
            get { return (double)GetValue(MinArcLengthProperty); }
            set { SetValue(MinArcLengthProperty, value); }
        }

        public static readonly BindableProperty OtherColorProperty =
            BindableProperty.Create("OtherColor", typeof(Color), typeof(DonutChart), Color.Gray, propertyChanged: GraphPropertyChanged);

        public Color OtherColor
        {
            get { return (Color)GetValue(OtherColorProperty); }
            set { SetValue(OtherColorProperty, value); }
        }

        public static readonly BindableProperty OtherTextProperty =
            BindableProperty.Create("OtherText", typeof(string), typeof(DonutChart), QuadaRio.Resources.I18n.Others, propertyChanged: GraphPropertyChanged);

        public string OtherText
        {
            get { return (string)GetValue(OtherTextProperty); }
            set { SetValue(OtherTextProperty, value); }
        }

        public static readonly BindableProperty NumberColorProperty =
            BindableProperty.Create("NumberColor", typeof(Color), typeof(DonutChart), Color.White, propertyChanged: GraphPropertyChanged);

        public Color NumberColor
        {
            get { return (Color)GetValue(NumberColorProperty); }
            set { SetValue(NumberColorProperty, value); }
        }

        /// <summary>
        /// Clearing a SelectedItem that is no longer among the items fires SelectedItemChanged,
        /// which runs this method again with null, so the early return keeps the update from
        /// running twice.
        /// </summary>
        private void UpdateSelectionState()
        {
            var items = CastItems();
            if (SelectedItem != null && !items.Contains(SelectedItem))
            {
                SelectedItem = null;
                return;
            }

            foreach (var item in items)
                item.Selected = (item == SelectedItem);
            InvalidateSurface();
            // HasSelection has no bindable property of its own, so its change is raised here by
            // hand.
            OnPropertyChanged(nameof(HasSelection));
        }

        private void UpdateChart()
        {
            // With AutoHide on, the chart hides itself when there are no items; a hidden chart
            // skips layout and redraw.
            if (AutoHide)
                IsVisible = CastItems().Length > 0;
            if (!IsVisible)
                return;
            LayoutItems((float)Width, (float)Height);
            InvalidateSurface();
        }

        private static void ItemsChanged(BindableObject obj, object old_value, object new_value)
        {
            DonutChart self = (DonutChart)obj;
            // Selection is synced before layout so that a selection pointing at a removed item is
            // already cleared.
            self.UpdateSelectionState();
            self.UpdateChart();
        }

        private static void SelectedItemChanged(BindableObject obj, object old_value, object new_value)
        {
            DonutChart self = (DonutChart)obj;
            self.UpdateSelectionState();
        }

        private static void GraphPropertyChanged(BindableObject obj, object old_value, object new_value)
        {
            DonutChart self = (DonutChart)obj;
            self.UpdateChart();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // Layout is redone at the new size; the record coordinates are in layout units, not
            // canvas pixels.
            LayoutItems((float)width, (float)height);
        }

        private void LayoutItems(float width, float height)
        {
            itemDescriptions.Clear();
            var items = CastItems();
            if (items.Length == 0)
                return;

            var min = items.Min(item => item.Value);
            var max = items.Max(item => item.Value);
            float total = items.Select(item => item.Value).Sum();

            centerX = width / 2.0f;
            centerY = height / 2.0f;
            // Half the smaller side minus a 12.5 margin, capped at width/6 so the left and right
            // thirds stay free for labels. For a 300×200 view: min(100, 150) − 12.5 = 87.5, and
            // the cap gives 50.
            circleRadius = Math.Min(centerX, centerY) - 12.5f;
            circleRadius = Math.Min(circleRadius, width / 6.0f);

            var outerRect = new SKRect(centerX - circleRadius, centerY - circleRadius, centerX + circleRadius, centerY + circleRadius);
            // The hole has half the outer radius, so the coloured band spans from r/2 to r.
            var innerRect = new SKRect(centerX - (circleRadius / 2.0f), centerY - (circleRadius / 2.0f), centerX + (circleRadius / 2.0f), centerY + (circleRadius / 2.0f));

            float rightLabelOffset = centerX + circleRadius + 5.0f;
            float rightLabelWidth = width - rightLabelOffset;
            float leftLabelOffset = centerX - circleRadius - 5.0f;
            float leftLabelWidth = leftLabelOffset;
            // Labels stack down the right column from the top and up the left column from the
            // bottom. Each label keeps at least 15 units from the one before, and these start
            // values place the first label 7.5 inside each edge.
            float rightLabelY = -7.5f;
            float leftLabelY = height + 7.5f;

            // −90° is 12 o'clock in Skia's y-down coordinates, and positive sweeps run clockwise.
            float angle = -90.0f;
            for (int index = 0; index < items.Length; ++index)
            {
                var item = items[index];
                var name = item?.Name;
                var color = ComputeColor(item?.Value ?? 0f, min, max, ReferenceColors);
                var value = item?.Value ?? 0f;
                // Example: values 30 and 10 give total 40, so the sweeps are 269.99° and about
                // 90°.
                var sweepAngle = value / total * 359.99f;

                // Compares the slice's arc length on the outer edge, in layout units, with
                // MinArcLength. With r = 50, a 10° slice gives about 8.7, which is below 15, so it
                // is merged. The last item is never merged.
                if ((sweepAngle / 180.0 * Math.PI * circleRadius) < MinArcLength && index < items.Length - 1)
                {
                    item = null;
                    name = OtherText;
                    color = OtherColor.ToSKColor();
                    value = items.Skip(index).Sum(i => i.Value);
                    // The merged "other" slice takes the sum of this item and all later ones and
                    // sweeps to 270°, which closes the ring back at its −90° start. A null item
                    // marks it.
                    sweepAngle = 270.0f - angle;
                }

                var sectorPath  = new SKPath();
                // Outer arc clockwise, then inner arc back the other way, giving a closed ring
                // segment.
                sectorPath.ArcTo(outerRect, angle, sweepAngle, true);
                sectorPath.ArcTo(innerRect, angle + sweepAngle, -sweepAngle, false);
                sectorPath.Close();

                var lineAngle = angle + sweepAngle / 2.0f;
                // For a single item, a halfway leader would point straight down, where cos is
                // about zero and the side is unclear. A third of the sweep points at about 30°, on
                // the right.
                if (items.Length == 1)
                    lineAngle = angle + sweepAngle / 3.0f;
                var dirX = (float)Math.Cos(lineAngle / 180.0 * Math.PI);
                var dirY = (float)Math.Sin(lineAngle / 180.0 * Math.PI);

                // The leader starts at the outer edge, runs 5 units further out along the slice's
                // middle direction, and then turns horizontal to the label column.
                float lineStartX = centerX + dirX * circleRadius;
                float lineStartY = centerY + dirY * circleRadius;
                float lineMidX = lineStartX + dirX * 5.0f;
                float lineMidY = lineStartY + dirY * 5.0f;

                float lineEndX;
                float lineEndY;
                SKRect labelRect;
                if (dirX > 0)
                {
                    lineEndX = rightLabelOffset;
                    // Forces each right label at least 15 below the previous one so the 15-high
                    // label boxes do not overlap.
                    lineEndY = Math.Max(lineMidY, rightLabelY + 15.0f);
                    rightLabelY = lineEndY;
                    labelRect = new SKRect(lineEndX, lineEndY - 7.5f, lineEndX + rightLabelWidth, lineEndY + 7.5f);
                }
                else
                {
                    lineEndX = leftLabelOffset;
                    // Left labels are placed going up, so each one is forced at least 15 above the
                    // previous one.
                    lineEndY = Math.Min(lineMidY, leftLabelY - 15.0f);
                    leftLabelY = lineEndY;
                    labelRect = new SKRect(lineEndX - leftLabelWidth, lineEndY - 7.5f, lineEndX, lineEndY + 7.5f);
                }

                var linePath = new SKPath();
                linePath.MoveTo(lineStartX, lineStartY);
                linePath.LineTo(lineMidX, lineMidY);
                linePath.LineTo(lineEndX, lineEndY);

                // Moving a quarter radius inward from the outer edge lands at 0.75r, the middle of
                // the ring band.
                float numberX = lineStartX - dirX * circleRadius / 4.0f;
                float numberY = lineStartY - dirY * circleRadius / 4.0f;

                itemDescriptions.Add(new ItemDescription() {
                    item = item,
                    label = name,
                    color = color,
                    sectorPath = sectorPath,
                    linePath = linePath,
                    labelBounds = labelRect,
                    labelAnchor = new SKPoint(lineEndX, lineEndY),
                    leftSide = dirX <= 0.0f,
                    value = value,
                    numberAnchor = new SKPoint(numberX, numberY)
                });

                // The "other" slice already holds every remaining item, so layout stops after it.
                if (item == null)
                    break;

                angle += sweepAngle;
            }
        }

        /// <summary>
        /// Draws each record in order: a filled sector, the leader line, a clearing stroke, the
        /// label, the value, and then a shadow.
        /// </summary>
        private void PaintItems(SKCanvas canvas)
        {
            var fillPaint = new SKPaint {
                Color = NumberColor.ToSKColor(),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
                IsAutohinted = true,
                Typeface = SKTypeface.Default,
                TextSize = circleRadius / 5.0f
            };
            var boundsRect = new SKRect();

            foreach (var item in itemDescriptions)
            {
                var sectorPaint = new SKPaint {
                    Color = item.color,
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true
                };
                // The "other" slice has no item, so it is dimmed whenever anything is selected.
                if (HasSelection && !(item.item?.Selected ?? false))
                {
                    sectorPaint.Color = sectorPaint.Color.WithAlpha(128);
                }

                // The Clear blend mode wipes a 2-unit outline around the sector, which leaves
                // transparent gaps between neighbouring slices.
                var sectorBackgroundPaint = new SKPaint {
                    Color = SKColors.Transparent,
                    Style = SKPaintStyle.Stroke,
                    IsAntialias = true,
                    BlendMode = SKBlendMode.Clear,
                    StrokeWidth = 2.0f
                };
                var linePaint = new SKPaint {
                    Color = item.color,
                    Style = SKPaintStyle.Stroke,
                    IsAntialias = true,
                    StrokeWidth = 2.0f
                };
                var textPaint = new SKPaint {
                    Color = item.color,
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true,
                    IsAutohinted = true,
                    Typeface = SKTypeface.Default,
                    TextSize = item.labelBounds.Height,
                    FakeBoldText = item.item?.Selected ?? false
                };
                // DstOver draws the blurred shadow only behind what is already on the canvas.
                var selectionPaint = new SKPaint {
                    Color = SKColors.Black.WithAlpha(100),
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 2.0f),
                    BlendMode = SKBlendMode.DstOver
                };

                canvas.DrawPath(item.sectorPath, sectorPaint);
                canvas.DrawPath(item.linePath, linePaint);
                canvas.DrawPath(item.sectorPath, sectorBackgroundPaint);

                var text = item.label;
                // BreakText returns how many characters fit in the label width. If not all fit,
                // two fewer are kept and "..." is appended; for example, when 10 of 14 fit, the
                // first 8 remain.
                var numChars = (int)textPaint.BreakText(text, item.labelBounds.Width);
                if (numChars < text.Length)
                    text = text.Substring(0, Math.Max(0, numChars - 2)) + "...";

                textPaint.MeasureText(text, ref boundsRect);
                // On the left side the text ends 2 units before the anchor; on the right side it
                // starts 2 units after it.
                float textX = item.labelAnchor.X - (item.leftSide ? boundsRect.Right + 2.0f : boundsRect.Left - 2.0f);
                float textY = item.labelAnchor.Y - boundsRect.MidY;
                canvas.DrawText(text, textX, textY, textPaint);

                // The value is truncated to a whole number for display.
                text = ((int)item.value).ToString();
                fillPaint.MeasureText(text, ref boundsRect);
                textX = item.numberAnchor.X - boundsRect.MidX;
                textY = item.numberAnchor.Y - boundsRect.MidY;
                canvas.DrawText(text, textX, textY, fillPaint);

                // Only the selected slice gets a shadow; with no selection, every slice gets one.
                if (HasSelection && !(item.item?.Selected ?? false))
                    continue;

                canvas.DrawPath(item.sectorPath, selectionPaint);
                canvas.DrawPath(item.linePath, selectionPaint);
            }
        }

        /// <summary>
        /// Centres the title in the hole, sized so that half the diagonal of its measured box
        /// equals r/2 − 2.
        /// </summary>
        private void PaintTitle(SKCanvas canvas)
        {
            if (string.IsNullOrWhiteSpace(Title))
                return;

            var textPaint = new SKPaint {
                Color = TitleColor.ToSKColor(),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
                IsAutohinted = true,
                Typeface = SKTypeface.Default,
                TextAlign = SKTextAlign.Center,
                TextSize = 20.0f,
                FakeBoldText = true
            };

            var boundsRect = new SKRect();
            textPaint.MeasureText(Title, ref boundsRect);

            var circumradius = (float)Math.Sqrt(boundsRect.Width * boundsRect.Width + boundsRect.Height * boundsRect.Height) / 2.0f;
            // Example: a box 80×15 at size 20 has a half-diagonal of about 40.7. With r = 50,
            // scale = 23/40.7 ≈ 0.57, so the size becomes about 11.3.
            var scale = ((circleRadius / 2.0f) - 2.0f) / circumradius;
            // The vertical offset is taken from the box measured at size 20, so it is scaled by
            // the same factor as the text size.
            var textY = -boundsRect.MidY * scale;
            textPaint.TextSize *= scale;

            canvas.DrawText(Title, centerX, centerY + textY, textPaint);
        }

        protected override void Paint(SKCanvas canvas)
        {
            // An empty layout draws nothing, not even the title.
            if (itemDescriptions.Count == 0)
                return;

            PaintItems(canvas);
            PaintTitle(canvas);
        }

        protected override void OnTouch(SKTouchEventArgs e)
        {
            base.OnTouch(e);

            e.Handled = true;
            // Every touch is marked handled, but only a release acts as a tap.
            if (e.ActionType != SKTouchAction.Released)
                return;
            // Touch points arrive in canvas pixels, while the records are in layout units; a
            // single width ratio is used for both axes.
            var factor = (float)Width / CanvasSize.Width;
            var touchX = e.Location.X * factor;
            var touchY = e.Location.Y * factor;

            // The first record whose sector or label box holds the point wins. Tapping "other"
            // sets SelectedItem to null. A hit item's Command runs after the selection is set.
            foreach (var item in itemDescriptions) {
                if (item.sectorPath.Contains(touchX, touchY) || item.labelBounds.Contains(touchX, touchY)) {
                    SelectedItem = item.item;
                    SelectedItem?.Command?.Execute(null);
                    return;
                }
            }
            // A tap that misses every slice and label clears the selection.
            SelectedItem = null;
        }

        /// <summary>
        /// Precomputed drawing and hit-test data for one slice; item is null for the merged "other"
        /// slice.
        /// </summary>
        private struct ItemDescription
        {
            public IItem item;
            public string label;
            public SKColor color;
            public SKPath sectorPath;
            public SKPath linePath;
            public SKRect labelBounds;
            public SKPoint labelAnchor;
            public bool leftSide;
            public float value;
            public SKPoint numberAnchor;
        }
    }
}
