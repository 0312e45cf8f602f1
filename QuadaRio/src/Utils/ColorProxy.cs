/*
 * Bindable RGBA colour holder with implicit conversions to and from the Xamarin.Forms Color,
 * SkiaSharp SKColorF and SKColor types. The type converter and the Source content property let it
 * be declared in XAML. Setting Source copies the four components of the given proxy into this one
 * through HandleSourceChanged. The copy is taken at that moment: later changes to the source
 * object do not flow through. Its components have private setters, so only the constructors and
 * that handler change them.
 */
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Utils
{
    [TypeConverter(typeof(ColorProxyConverter))]
    [ContentProperty(nameof(Source))]
    public class ColorProxy : BindableObject
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(ColorProxy), typeof(ColorProxy), null,
                BindingMode.OneWay, propertyChanged: HandleSourceChanged);

        public ColorProxy Source
        {
            get => (ColorProxy)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        private static void HandleSourceChanged(BindableObject obj, object old_value, object new_value)
        {
            if (new_value == null)
            {
                // This happens when the underlying value is supposed to be 'null'.
                // For example, Label.TextColor is null if not set in the XAML.
                // It isn't possible to set the value here, because the property itself is read-only.
                return;
            }
            // The new Source is already a ColorProxy, so its components are copied directly; the
            // instance keeps its own values rather than reading through Source.
            var self = obj as ColorProxy;
            var src = (ColorProxy) new_value;
            self.R = src.R;
            self.G = src.G;
            self.B = src.B;
            self.A = src.A;
        }
        
        public double R { get; private set; }
        public double G { get; private set; }
        public double B { get; private set; }
        public double A { get; private set; }

        public ColorProxy(double r, double g, double b, double a)
        {
            this.R = r;
            this.G = g;
            this.B = b;
            this.A = a;
        }
        
        /// <summary>
        /// Alpha defaults to 1.0, so the parameterless constructor gives opaque black.
        /// </summary>
        public ColorProxy(double r, double g, double b) : this(r, g, b, 1.0) {}
        public ColorProxy() : this(0.0, 0.0, 0.0) {}

        public static implicit operator ColorProxy(Color color)
        {
            return new ColorProxy(color.R, color.G, color.B, color.A);
        }
        public static implicit operator Color(ColorProxy proxy)
        {
            // A null proxy becomes the default Color; the SKColorF conversion below treats null
            // the same way.
            return proxy == null ? default : new Color(proxy.R, proxy.G, proxy.B, proxy.A);
        }
        public static implicit operator ColorProxy(SKColorF sk_colorf)
        {
            return new ColorProxy(sk_colorf.Red, sk_colorf.Green, sk_colorf.Blue, sk_colorf.Alpha);
        }
        public static implicit operator SKColorF(ColorProxy proxy)
        {
            // Components are narrowed from double to float for SkiaSharp.
            return proxy == null ? default : new SKColorF((float)proxy.R, (float)proxy.G, (float)proxy.B, (float)proxy.A);
        }
        public static implicit operator ColorProxy(SKColor sk_color)
        {
            // SKColor values go through SKColorF; converting back to SKColor reduces each channel
            // to SKColor's 8-bit form, so such round trips can lose precision.
            return (SKColorF)sk_color;
        }
        public static implicit operator SKColor(ColorProxy proxy)
        {
            return (SKColor)(SKColorF)proxy;
        }
    }
}
