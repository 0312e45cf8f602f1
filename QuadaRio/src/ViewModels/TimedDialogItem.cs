/*
 * Wraps an Address for a list and exposes its name, ID, full-status flag and update command
 * read-only. A bindable IsVisible flag defaults to true, so a view can hide items without changing
 * the address.
 */
using Xamarin.Forms;
using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Utils;

namespace QuadaRio.ViewModels
{
    public class TimedDialogItem : BindableObject
    {
        private Address Address { get; }
        public string Name => Address.Name;
        public string ID => Address.ID;
        public bool HasFullStatus => Address.HasFullStatus;

        public AsyncCommand Update => Address.Update;

        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(PickerItem), true, BindingMode.OneWay);

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public TimedDialogItem(Address address)
        {
            Address = address;
        }
    }
}
