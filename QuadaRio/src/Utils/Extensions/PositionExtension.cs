using System;
using System.Globalization;
using Xamarin.Forms.Maps;

namespace QuadaRio.Utils.Extensions
{
    public static class PositionExtension
    {
        /// <summary>
        /// "lat,lng" with invariant decimal points, the form the cloud stores.
        /// </summary>
        public static string FormatInvariant(this Position position) =>
            string.Format(CultureInfo.InvariantCulture, "{0},{1}", position.Latitude, position.Longitude);

        /// <summary>
        /// For the user, e.g. "59.32930° N, 18.06860° E".
        /// </summary>
        public static string ToDisplay(this Position position) =>
            string.Format(CultureInfo.CurrentCulture, "{0:F5}° {1}, {2:F5}° {3}",
                Math.Abs(position.Latitude), position.Latitude < 0 ? "S" : "N",
                Math.Abs(position.Longitude), position.Longitude < 0 ? "W" : "E");
    }
}
