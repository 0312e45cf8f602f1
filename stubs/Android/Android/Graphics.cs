// Stand-in for Android.Graphics and Android.Graphics.Drawables (Mono.Android): ARGB colours, and
// drawables as data; an AnimationDrawable steps through its frames on the main looper.
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.OS;

namespace Android.Graphics
{
    public readonly struct Color : IEquatable<Color>
    {
        readonly int argb;

        public Color(int argb) => this.argb = argb;

        public Color(byte r, byte g, byte b, byte a) => argb = (a << 24) | (r << 16) | (g << 8) | b;

        public byte A => (byte)(argb >> 24);

        public byte R => (byte)(argb >> 16);

        public byte G => (byte)(argb >> 8);

        public byte B => (byte)argb;

        public static Color Red => new Color(255, 0, 0, 255);

        public static Color Transparent => new Color(0);

        // "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB", as in resource files.
        public static Color ParseColor(string text)
        {
            // Android's Color.parseColor takes only #RRGGBB, #AARRGGBB or a colour name, and
            // throws IllegalArgumentException otherwise. This stub also expands three- and
            // four-digit forms, so "#F00" becomes "FF0000" and then opaque red. The '#' is
            // optional here, and a colour name fails with a FormatException from uint.Parse.
            var hex = text.Trim().TrimStart('#');
            if (hex.Length <= 4)
                hex = string.Concat(Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
            var value = uint.Parse(hex, NumberStyles.HexNumber);
            return new Color((int)(hex.Length == 6 ? value | 0xFF000000 : value));
        }

        public static implicit operator int(Color color) => color.argb;

        public bool Equals(Color other) => argb == other.argb;

        public override bool Equals(object obj) => obj is Color c && Equals(c);

        public override int GetHashCode() => argb;

        public override string ToString() => $"#{(uint)argb:X8}";
    }

    public class PorterDuff : Java.Lang.Object
    {
        public sealed class Mode : Java.Lang.Object
        {
            readonly string name;

            Mode(string name) => this.name = name;

            public static Mode SrcAtop { get; } = new Mode("SRC_ATOP");

            public override string ToString() => name;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Color? ColorFilterColor { get; private set; }

        public PorterDuff.Mode ColorFilterMode { get; private set; }

        /// <summary>
        /// Only records the filter, since nothing is drawn here.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            ColorFilterColor = color;
            ColorFilterMode = mode;
        }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) => Color = color;

        public Color Color { get; set; }
    }

    public class AnimationDrawable : Drawable
    {
        readonly List<(Drawable Frame, int Duration)> frames = new List<(Drawable, int)>();
        int index;
        int run;

        public bool OneShot { get; set; }

        public bool IsRunning { get; private set; }

        public Drawable Current => frames.Count > 0 ? frames[index].Frame : null;

        public void AddFrame(Drawable frame, int duration) => frames.Add((frame, duration));

        public void Start()
        {
            if (IsRunning || frames.Count == 0)
                return;
            IsRunning = true;
            index = 0;
            Schedule(++run);
        }

        public void Stop()
        {
            IsRunning = false;
            run++;
        }

        void Schedule(int token) => new Handler(Looper.MainLooper).PostDelayed(() =>
        {
            if (token != run)
                return;
            if (OneShot && index == frames.Count - 1)
            {
                IsRunning = false;
                return;
            }
            index = (index + 1) % frames.Count;
            Schedule(token);
        }, frames[index].Duration);
    }
}
