using System;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using SkiaSharp;
using Xamarin.Forms;
using Color = System.Drawing.Color;


namespace QuadaRio.Utils {
    /// <summary>
    /// Accepts "r,g,b" decimals, "#RGB"/"#RRGGBB" hex, or a public static SKColors field name; e.g.
    /// "10,20,30" gives SKColor(10,20,30).
    /// </summary>
    public class ColorProxyConverter : Xamarin.Forms.TypeConverter {
        private static readonly Regex TRIPPLE_REGEX = new Regex(@"^(\d+),(\d+),(\d+)$");
        /// <summary>
        /// There is no alpha form, so "#80FF0000" falls through to the name lookup.
        /// </summary>
        private static readonly Regex HEX_REGEX = new Regex(@"^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{3})$");

        /// <summary>
        /// Returns whether this converter can convert an object of the given type to the type of this converter.
        /// </summary>
        /// <returns>
        /// true if this converter can perform the conversion; otherwise, false.
        /// </returns>
        /// <param name="sourceType">A <see cref="T:System.Type"/> that represents the type you want to convert from.</param>
        public override bool CanConvertFrom(System.Type sourceType) {
            return sourceType == typeof(string);
        }

        /// <summary>
        /// Converts the specified object to a <see cref="T:ColorProxy"/>
        /// </summary>
        /// <returns>
        /// A <see cref="T:ColorProxy"/> that represents the converted value.
        /// </returns>
        /// <param name="value">The <see cref="T:System.Object"/> to convert.</param>
        public override object ConvertFromInvariantString(string value) {
            // A null value makes Match throw ArgumentNullException.
            var tripple_match = TRIPPLE_REGEX.Match(value);
            if (tripple_match.Success) {
                // The regex allows any digit count, so "300,0,0" throws OverflowException here.
                var red = byte.Parse(tripple_match.Groups[1].Value);
                var green = byte.Parse(tripple_match.Groups[2].Value);
                var blue = byte.Parse(tripple_match.Groups[3].Value);
                return (ColorProxy)new SKColor(red, green, blue);
            }
            else if (HEX_REGEX.Match(value).Success) {
                return (ColorProxy)SKColor.Parse(value);
            }
            else {
                // The lookup is exact and case-sensitive. An unknown name yields a null
                // field_info.
                var field_info = typeof(SKColors).GetField(
                    value, BindingFlags.Public | BindingFlags.Static
                );
                var field_value = field_info?.GetValue(null);
                return field_value is SKColor color ? (ColorProxy)color : (ColorProxy)field_value;
            }
        }
    }
}
