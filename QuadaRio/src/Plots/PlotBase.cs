/*
 * Base view for SkiaSharp plots. Each paint clears the canvas, scales it so subclasses draw in
 * layout units, and then calls the subclass's Paint. Any property change requests a repaint.
 * ComputeColor maps a value in a range onto a color gradient.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace QuadaRio.Plots
{
    public abstract class PlotBase : SKCanvasView
    {
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create("TextColor",
                                                                                            typeof(Color),
                                                                                            typeof(PlotBase),
                                                                                            Color.Black,
                                                                                            BindingMode.OneWay);
        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        protected PlotBase()
        {
            // TextColor follows the "PrimaryText" resource, so it changes when that resource
            // changes.
            this.SetDynamicResource(TextColorProperty, "PrimaryText");
        }

        protected float PixelFactor { get; private set; }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs args)
        {
            var surface = args.Surface;
            var canvas = surface.Canvas;
            canvas.Clear();
            canvas.Save();
            // This is the ratio of surface pixels to layout width. For example, an 800-pixel
            // surface on a 400-unit view gives 2.
            this.PixelFactor = args.Info.Width / (float)this.Width;
            canvas.Scale(this.PixelFactor);
            this.Paint(canvas);
            // Restoring here drops the scale, so the next paint starts unscaled.
            canvas.Restore();
        }

        protected abstract void Paint(SKCanvas canvas);

        protected override void OnPropertyChanged([CallerMemberName] string property_name = null)
        {
            base.OnPropertyChanged(property_name);
            // Every property change triggers a redraw, even one that does not affect drawing.
            this.InvalidateSurface();
        }

        protected static SKColor ComputeColor(float value, float min, float max, Color[] colors)
        {
            if (colors == null || colors.Length < 2)
            {
                colors = new Color[] { Color.Blue, Color.Green, Color.Red };
            }
            // If the range is empty or inverted, the last color is returned, which also avoids
            // dividing by zero below.
            if (min >= max || value >= max)
            {
                return colors.Last().ToSKColor();
            }
            if (value <= min)
            {
                return colors[0].ToSKColor();
            }
            // For example, with min 0, max 10 and three colors, a value of 7.5 gives fraction 1.5.
            // That makes i 1, j 2 and frac 0.5, halfway between the second and third colors.
            var fraction = (value - min) / (max - min) * (colors.Length - 1);
            var i = (int)Math.Floor(fraction);
            var j = (int)Math.Ceiling(fraction);
            var frac = fraction - i;
            var r = (float)colors[i].R * (1 - frac) + (float)colors[j].R * frac;
            var g = (float)colors[i].G * (1 - frac) + (float)colors[j].G * frac;
            var b = (float)colors[i].B * (1 - frac) + (float)colors[j].B * frac;
            return (SKColor)new SKColorF(r, g, b);
        }
    }
}
