using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace QuadaRio.Utils.Converters
{
    /// <summary>
    /// True when the value is the last item of the ItemsSource of the layout given as parameter.
    /// </summary>
    public class LastInItemSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            parameter is BindableObject layout
            && BindableLayout.GetItemsSource(layout) is IEnumerable items
            && Equals(items.Cast<object>().LastOrDefault(), value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
