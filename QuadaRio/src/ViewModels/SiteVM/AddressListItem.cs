/*
 * Wraps one Address as a list row, adding a bindable visibility flag that defaults to true and a
 * flag for whether the row shows stats.
 */
using Xamarin.Forms;
using QuadaRio.API;
using QuadaRio.Model;

namespace QuadaRio.ViewModels.SiteVM
{
    public class AddressListItem : BindableObject
    {
        public Address Address { get; }

        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(AddressListItem), true);

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        /// <summary>
        /// True when the address shows temperature or is of type X2_MLT.
        /// </summary>
        public bool ShowStats => Address.Values.ShowTemperature || Address.IsType(DeviceType.X2_MLT);

        public AddressListItem(Address address)
        {
            Address = address;
        }
    }
}
