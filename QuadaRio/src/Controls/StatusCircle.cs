/*
 * Draws a status dot with SkiaSharp: a solid 10-pixel circle in Color with a radial gradient from
 * Color to FadeColor around it. Both colors start linked to the OkColor and FrameBackground
 * resources, and FadeColorName can point FadeColor at another resource key.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatusCircle : SKCanvasView
    {
        public string FadeColorName
        {
            get => (string)GetValue(FadeColorNameProperty);
            set
            {
                SetDynamicResource(FadeColorProperty, value);
                SetValue(FadeColorNameProperty, value);
            }
        }
        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }
        public Color FadeColor
        {
            get => (Color)GetValue(FadeColorProperty);
            set => SetValue(FadeColorProperty, value);
        }

        private SKPaint paint;

        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(StatusCircle), Color.Green);
        public static readonly BindableProperty FadeColorProperty = BindableProperty.Create(nameof(FadeColor), typeof(Color), typeof(StatusCircle), Color.Transparent);
        public static readonly BindableProperty FadeColorNameProperty = BindableProperty.Create(nameof(FadeColorName), typeof(string), typeof(StatusCircle), "", propertyChanged: FadeColorChanged);

        public StatusCircle()
        {
            InitializeComponent();

            SetDynamicResource(ColorProperty, "OkColor");
            SetDynamicResource(FadeColorProperty, "FrameBackground");
        }

        private static void FadeColorChanged(BindableObject obj, object oldValue, object newValue)
        {
            var instance = (StatusCircle)obj;
            // Bindings and direct SetValue calls bypass the CLR setter, so this handler repeats
            // the resource link for them; an empty name leaves FadeColor unchanged.
            if (((string)newValue).Length > 0)
            {
                instance.SetDynamicResource(FadeColorProperty, (string)newValue);
            }
        }

        protected override void OnPropertyChanged(string property_name = null)
        {
            base.OnPropertyChanged(property_name);

            // Any property change, Color and FadeColor included, repaints the canvas, but only
            // while visible.
            if (IsVisible) InvalidateSurface();
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            if (!IsVisible) return;

            var canvas = e.Surface.Canvas;
            canvas.Clear();

            // The paint is rebuilt only when Color differs from its color, so repeated redraws
            // reuse it.
            if (paint == null || paint.Color != Color.ToSKColor())
            {
                paint = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    Color = Color.ToSKColor(),
                    IsAntialias = true
                };
            }
            // Positions and radii are in surface pixels.
            canvas.DrawCircle(e.Info.Rect.MidX, e.Info.Rect.MidY, 10, paint);

            // On a phone the gradient spans 30 pixels and reaches FadeColor at the circle's edge;
            // on other idioms it covers just the 10-pixel dot.
            var radius = Device.Idiom == TargetIdiom.Phone ? 30 : 10;
            paint.Shader = SKShader.CreateRadialGradient(
                new SKPoint(e.Info.Rect.MidX, e.Info.Rect.MidY),
                radius,
                new SKColor[] { Color.ToSKColor(), FadeColor.ToSKColor() },
                null,
                SKShaderTileMode.Clamp);
            canvas.DrawCircle(e.Info.Width / 2f, e.Info.Height / 2f, radius, paint);
        }
    }
}
