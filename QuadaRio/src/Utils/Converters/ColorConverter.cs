using System;
using System.Globalization;
using Xamarin.Forms;

namespace QuadaRio.Utils.Converters
{
    /// <summary>
    /// Gives a Color from a ColorProxy or from the text forms ColorProxyConverter reads.
    /// </summary>
    public class ColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            (Color)(value is string text ? (ColorProxy)new ColorProxyConverter().ConvertFromInvariantString(text) : value as ColorProxy);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Color color ? (ColorProxy)color : null;
    }
}
