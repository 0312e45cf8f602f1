/*
 * Compares each bound value with the first by object.Equals, so a boxed int 1 and double 1.0
 * differ. An empty array gives true and a null array gives false.
 */
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace QuadaRio.Utils.Converters
{
    /// <summary>
    /// True when all bound values are equal.
    /// </summary>
    public class EqualityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            values != null && values.All(value => Equals(value, values[0]));

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
