// Stand-in for Xamarin.CommunityToolkit.Behaviors.NumericValidationBehavior: the text must be a
// number of the current culture, within MinimumValue..MaximumValue, with at most
// MaximumDecimalPlaces decimals.
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Behaviors.Internals;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Behaviors
{
    public class NumericValidationBehavior : ValidationBehavior
    {
        public static readonly BindableProperty MinimumValueProperty =
            BindableProperty.Create(nameof(MinimumValue), typeof(double), typeof(NumericValidationBehavior), double.NegativeInfinity,
                propertyChanged: OnValidationPropertyChanged);

        public static readonly BindableProperty MaximumValueProperty =
            BindableProperty.Create(nameof(MaximumValue), typeof(double), typeof(NumericValidationBehavior), double.PositiveInfinity,
                propertyChanged: OnValidationPropertyChanged);

        public static readonly BindableProperty MaximumDecimalPlacesProperty =
            BindableProperty.Create(nameof(MaximumDecimalPlaces), typeof(int), typeof(NumericValidationBehavior), int.MaxValue,
                propertyChanged: OnValidationPropertyChanged);

        public double MinimumValue
        {
            get => (double)GetValue(MinimumValueProperty);
            set => SetValue(MinimumValueProperty, value);
        }

        public double MaximumValue
        {
            get => (double)GetValue(MaximumValueProperty);
            set => SetValue(MaximumValueProperty, value);
        }

        public int MaximumDecimalPlaces
        {
            get => (int)GetValue(MaximumDecimalPlacesProperty);
            set => SetValue(MaximumDecimalPlacesProperty, value);
        }

        protected override ValueTask<bool> ValidateAsync(object value, CancellationToken token)
        {
            var text = value?.ToString()?.Trim();
            var format = CultureInfo.CurrentCulture.NumberFormat;
            if (string.IsNullOrEmpty(text)
                || !double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, format, out var number))
                return new ValueTask<bool>(false);
            var separator = text.IndexOf(format.NumberDecimalSeparator, System.StringComparison.Ordinal);
            var decimals = separator < 0 ? 0 : text.Length - separator - format.NumberDecimalSeparator.Length;
            return new ValueTask<bool>(decimals <= MaximumDecimalPlaces && number >= MinimumValue && number <= MaximumValue);
        }
    }
}
