/*
 * Extends the toolkit's numeric validation so that an empty entry can be allowed and text ending
 * in a decimal separator is rejected.
 */
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Behaviors;
using Xamarin.CommunityToolkit.Behaviors.Internals;
using Xamarin.Forms;

namespace QuadaRio.Utils
{
    public class X2NumericValidationBehavior : NumericValidationBehavior
    {
        /// <summary>
        /// Changing AllowEmpty triggers the base validation callback, so the current value is
        /// checked again.
        /// </summary>
        public static readonly BindableProperty AllowEmptyProperty =
            BindableProperty.Create(nameof(AllowEmpty), typeof(bool), typeof(X2NumericValidationBehavior), default(bool), propertyChanged: ValidationBehavior.OnValidationPropertyChanged);

        public bool AllowEmpty
        {
            get => (bool)GetValue(AllowEmptyProperty);
            set => SetValue(AllowEmptyProperty, value);
        }

        protected override ValueTask<bool> ValidateAsync(object value, CancellationToken token)
        {
            // Only an empty string passes here; null and values of other types still go to the
            // base check.
            if (AllowEmpty && value is string str && str.Length == 0)
            {
                return new ValueTask<bool>(true);
            }

            // Uses the current culture, so "12." fails in en-US and "12," fails in de-DE, while
            // "12.5" goes on to the base check.
            if (value is string strValue && strValue.EndsWith(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
            {
                return new ValueTask<bool>(false);
            }

            return base.ValidateAsync(value, token);
        }
    }
}
