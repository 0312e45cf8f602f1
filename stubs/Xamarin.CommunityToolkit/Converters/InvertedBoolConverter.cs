// Stand-in for Xamarin.CommunityToolkit.Converters.InvertedBoolConverter: true <-> false.
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Invert(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Invert(value);

        static object Invert(object value) =>
            value is bool b ? !b : throw new ArgumentException("Value is not a bool.", nameof(value));
    }
}
