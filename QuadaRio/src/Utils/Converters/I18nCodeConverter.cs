using System;
using System.Globalization;
using Xamarin.Forms;

namespace QuadaRio.Utils.Converters
{
    /// <summary>
    /// Translates a code through App.TranslateCode, with the converter parameter as a key prefix;
    /// a code without a translation shows as itself.
    /// </summary>
    public class I18nCodeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value == null ? null : App.TranslateCode($"{parameter}{value}", value.ToString());

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
