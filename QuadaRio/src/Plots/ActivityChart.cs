/*
 * Draws a horizontal timeline of time intervals. Each item from ItemsSource becomes a filled bar
 * spanning From to To on an axis aligned to whole hours, with its duration written above it and
 * hour ticks drawn below. Paint first runs LayoutItems, which rebuilds itemDescriptions,
 * minDateTime and maxDateTime from the current items and Width. PaintItems and PaintAxis then read
 * that shared state, so they must run after LayoutItems. Any property change recomputes
 * HeightRequest from the stacked band heights and requests a repaint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace QuadaRio.Plots
{
  public class ActivityChart : PlotBase
  {
    /// <summary>
    /// LabelHeight is both the height of the band above the bars and the text size of the duration
    /// labels.
    /// </summary>
    public static readonly BindableProperty LabelHeightProperty =
      BindableProperty.Create(nameof(LabelHeight), typeof(float), typeof(ActivityChart), 12.0f);

    public static readonly BindableProperty RectHeightProperty =
      BindableProperty.Create(nameof(RectHeight), typeof(float), typeof(ActivityChart), 20.0f);

    public static readonly BindableProperty TickHeightProperty =
      BindableProperty.Create(nameof(TickHeight), typeof(float), typeof(ActivityChart), 5.0f);

    public static readonly BindableProperty TickLabelHeightProperty =
      BindableProperty.Create(nameof(TickLabelHeight), typeof(float), typeof(ActivityChart), 12.0f);

    public static readonly BindableProperty RectColorProperty =
      BindableProperty.Create(nameof(RectColor), typeof(Color), typeof(ActivityChart), Color.Blue);

    public static readonly BindableProperty TickColorProperty =
      BindableProperty.Create(nameof(TickColor), typeof(Color), typeof(ActivityChart), Color.Black);

    public static readonly BindableProperty LabelColorProperty =
      BindableProperty.Create(nameof(LabelColor), typeof(Color), typeof(ActivityChart), Color.Gray);

    /// <summary>
    /// The default gives 5 units of padding on the left and right and none on the top and bottom.
    /// </summary>
    public static readonly BindableProperty PaddingProperty =
      BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(ActivityChart),
        new Thickness(5.0, 0.0));

    public static readonly BindableProperty ItemsSourceProperty =
      BindableProperty.Create(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(ActivityChart), null);

    /// <summary>
    /// Set by LayoutItems and read by PaintAxis: the earliest start rounded down to the hour and
    /// the latest end rounded up to the next hour.
    /// </summary>
    DateTime minDateTime;
    DateTime maxDateTime;

    /// <summary>
    /// Holds one entry per item from the latest layout, in ItemsSource order; it is cleared and
    /// refilled on every paint.
    /// </summary>
    readonly List<ItemDescription> itemDescriptions;

    public ActivityChart()
    {
      this.itemDescriptions = new List<ItemDescription>();

      // The bands stack vertically; with the defaults the height is 12 + 20 + 5 + 12 + 0 = 49.
      HeightRequest = LabelHeight + RectHeight + TickHeight + TickLabelHeight + Padding.VerticalThickness;

      // These resource bindings replace the blue, black and gray defaults whenever the named
      // resources resolve.
      this.SetDynamicResource(ActivityChart.RectColorProperty, "SecondaryBackground");
      this.SetDynamicResource(ActivityChart.TickColorProperty, "PrimaryText");
      this.SetDynamicResource(ActivityChart.LabelColorProperty, "PrimaryTextContrast");
    }

    public float LabelHeight
    {
      get => (float)GetValue(LabelHeightProperty);
      set => SetValue(LabelHeightProperty, value);
    }

    public float RectHeight
    {
      get => (float)GetValue(RectHeightProperty);
      set => SetValue(RectHeightProperty, value);
    }

    public float TickHeight
    {
      get => (float)GetValue(TickHeightProperty);
      set => SetValue(TickHeightProperty, value);
    }

    public float TickLabelHeight
    {
      get => (float)GetValue(TickLabelHeightProperty);
      set => SetValue(TickLabelHeightProperty, value);
    }

    public Color RectColor
    {
      get => (Color)GetValue(RectColorProperty);
      set => SetValue(RectColorProperty, value);
    }

    public Color TickColor
    {
      get => (Color)GetValue(TickColorProperty);
      set => SetValue(TickColorProperty, value);
    }

    public Color LabelColor
    {
      get => (Color)GetValue(LabelColorProperty);
      set => SetValue(LabelColorProperty, value);
    }

    public Thickness Padding
    {
      get => (Thickness)GetValue(PaddingProperty);
      set => SetValue(PaddingProperty, value);
    }

    /// <summary>
    /// Runs for every property, including ItemsSource, so replacing the source repaints. Setting
    /// HeightRequest re-enters this method, but the second pass assigns the same value, and
    /// BindableObject does not report an unchanged value as a change.
    /// </summary>
    protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
      base.OnPropertyChanged(propertyName);

      HeightRequest = LabelHeight + RectHeight + TickHeight + TickLabelHeight + Padding.VerticalThickness;
      InvalidateSurface();
    }

    public System.Collections.IEnumerable ItemsSource
    {
      get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
      set => SetValue(ItemsSourceProperty, value);
    }

    public interface IItem
    {
      DateTime From { get; }
      DateTime To { get; }
    }

    /// <summary>
    /// A null source gives an empty array; an element that is not an IItem makes Cast throw.
    /// </summary>
    IItem[] CastItems() => ItemsSource?.Cast<IItem>().ToArray() ?? new IItem[0];

    void LayoutItems()
    {
      itemDescriptions.Clear();

      IItem[] items = CastItems();
      if (items.Length == 0)
        return;

      // align to hour boundaries
      DateTime min = items.Min(item => item.@From);
      DateTime max = items.Max(item => item.@To);
      // Example: if the earliest From is 9:47 and the latest To is 11:10, the range is 9:00 to
      // 12:00, which is 3 hours. A To of exactly 11:00 still becomes 12:00, so the range is at
      // least one hour whenever To is not before From.
      minDateTime = new DateTime(min.Year, min.Month, min.Day, min.Hour, 0, 0);
      maxDateTime = new DateTime(max.Year, max.Month, max.Day, max.Hour, 0, 0).AddHours(1);

      float paddingLeft = (float)Padding.Left;
      float paddingTop = (float)Padding.Top;
      float width = (float)(Width - Padding.HorizontalThickness);
      float timeRange = (float)(maxDateTime - minDateTime).TotalHours;

      foreach (IItem item in items)
      {
        // Maps time linearly onto the inner width. With width 300 and a From of 9:47 on a 9:00 to
        // 12:00 range: 0.783 / 3 * 300 + 5 ≈ 83.3.
        float fromX = (float)(item.@From - minDateTime).TotalHours / timeRange * width + paddingLeft;
        float toX = (float)(item.@To - minDateTime).TotalHours / timeRange * width + paddingLeft;

        var rect = new SKRect(fromX, paddingTop + LabelHeight, toX, paddingTop + LabelHeight + RectHeight);

        // Builds labels such as "1h 5m 30s" for 1:05:30, "45s" for 45 seconds and "2h 10s" for
        // 2:00:10. Seconds always appear, even when zero.
        TimeSpan diff = (item.@To - item.@From);
        string labelText = "";
        if (diff.TotalHours >= 1)
          labelText += $"{(int)diff.TotalHours}h ";
        if (diff.Minutes > 0)
          labelText += $"{diff.Minutes}m ";
        labelText += $"{diff.Seconds}s";

        this.itemDescriptions.Add(new ItemDescription { item = item, rect = rect, labelText = labelText });
      }
    }

    struct ItemDescription
    {
      public IItem item;
      public SKRect rect;
      public string labelText;
    }

    void PaintItems(SKCanvas canvas)
    {
      // Starting at -5 lets the first label pass the 5-unit gap check at any x of 0 or more.
      float lastX = -5;
      var labelBounds = new SKRect();
      var p = new SKPaint { Color = RectColor.ToSKColor(), Style = SKPaintStyle.StrokeAndFill, StrokeWidth = 1 };
      var textPaint = new SKPaint
      {
        TextSize = LabelHeight,
        Typeface = SKTypeface.Default,
        IsAntialias = true,
        IsAutohinted = true,
        Color = LabelColor.ToSKColor(),
        Style = SKPaintStyle.Fill
      };

      foreach (ItemDescription itemDescription in itemDescriptions)
      {
        // The bar is drawn before the label checks, so bars always appear even when their label is
        // skipped.
        canvas.DrawRect(itemDescription.rect, p);
        textPaint.MeasureText(itemDescription.labelText, ref labelBounds);

        // Centres the text's measured bounds over the bar; labelY puts the text's lowest point 2
        // units above the bar.
        float labelX = itemDescription.rect.MidX - labelBounds.MidX;
        float labelY = itemDescription.rect.Top - labelBounds.Bottom - 2;

        // Labels are never shifted. A label that would start less than 5 units after the end of
        // the last drawn label is dropped instead.
        if (labelX < lastX + 5)
          continue;

        float labelMaxX = labelX + labelBounds.Width;
        // Checked against the full Width rather than the padded width.
        if (labelMaxX > Width)
          continue;

        lastX = labelMaxX;
        canvas.DrawText(itemDescription.labelText, labelX, labelY, textPaint);
      }
    }

    void PaintAxis(SKCanvas canvas)
    {
      float lastX = -5;
      var tickBounds = new SKRect();
      var p = new SKPaint { Color = TickColor.ToSKColor(), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
      var textPaint = new SKPaint
      {
        TextSize = TickLabelHeight,
        Typeface = SKTypeface.Default,
        IsAntialias = true,
        IsAutohinted = true,
        Color = TickColor.ToSKColor(),
        Style = SKPaintStyle.Fill
      };

      float paddingLeft = (float)Padding.Left;
      float paddingTop = (float)Padding.Top;
      float width = (float)(Width - Padding.HorizontalThickness);
      float timeRange = (float)(this.maxDateTime - this.minDateTime).TotalHours;

      float lineY = paddingTop + LabelHeight + RectHeight;
      canvas.DrawLine(paddingLeft, lineY, paddingLeft + width, lineY, p);

      // The loop includes both ends, so a 3-hour range gives four ticks, at 0, 1/3, 2/3 and all of
      // the width.
      for (int h = 0; h <= timeRange; h++)
      {
        float tickX = h / timeRange * width + paddingLeft;
        canvas.DrawLine(tickX, lineY, tickX, lineY + TickHeight, p);

        DateTime tickDateTime = this.minDateTime + new TimeSpan(h, 0, 0);
        string labelText = tickDateTime.ToString(@"H:mm");

        textPaint.MeasureText(labelText, ref tickBounds);

        // Subtracting Left lines up the text's left edge with the tick. Top is negative above the
        // baseline, so subtracting it places the text's top just under the tick.
        float tickLabelX = tickX - tickBounds.Left;
        float tickLabelY = lineY + TickHeight - tickBounds.Top;

        if (tickLabelX < lastX + 5)
          continue;

        float tickMaxX = tickLabelX + tickBounds.Width;
        if (tickMaxX > Width)
          continue;

        lastX = tickMaxX;
        canvas.DrawText(labelText, tickLabelX, tickLabelY, textPaint);
      }

      // Resets the spacing state so the start-time labels are spaced on their own, apart from the
      // hour labels.
      lastX = -5;

      foreach (ItemDescription itemDescription in itemDescriptions)
      {
        string labelText = itemDescription.item.@From.ToString(@"H:mm");
        textPaint.MeasureText(labelText, ref tickBounds);

        // Each start time goes inside the bar at its lower-left corner, 1 unit in and 2 units
        // above the bottom. Its upward tick at the bar's left edge is drawn only when the label
        // itself fits.
        float tickLabelX = itemDescription.rect.Left - tickBounds.Left + 1;
        float tickLabelY = itemDescription.rect.Bottom - tickBounds.Bottom - 2;

        if (tickLabelX < lastX + 5)
          continue;

        float tickMaxX = tickLabelX + tickBounds.Width;
        if (tickMaxX > Width)
          continue;

        lastX = tickMaxX;
        canvas.DrawLine(itemDescription.rect.Left, lineY, itemDescription.rect.Left, lineY - TickHeight, p);
        canvas.DrawText(labelText, tickLabelX, tickLabelY, textPaint);
      }
    }

    protected override void Paint(SKCanvas canvas)
    {
      // The layout is redone on every paint because bar positions depend on the current Width.
      // With no items, nothing is drawn, not even the axis.
      LayoutItems();
      if (itemDescriptions.Count == 0)
        return;

      PaintItems(canvas);
      PaintAxis(canvas);
    }
  }
}
