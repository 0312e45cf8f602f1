/*
 * Copies the items and key of a string-keyed grouping of address list items into a list of its
 * own. It adds a VisibleCount property that raises PropertyChanged each time it is set, so
 * bindings can follow it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace QuadaRio.ViewModels.SiteVM
{
    public class StringAddressGrouping : List<AddressListItem>, IGrouping<string, AddressListItem>,
        INotifyPropertyChanged
    {
        private int _visibleCount;

        public StringAddressGrouping(IGrouping<string, AddressListItem> other) : base(other)
        {
            Key = other.Key;
        }

        public string Key { get; set; }

        public int VisibleCount
        {
            get => _visibleCount;
            set
            {
                // There is no equality check, so setting the current value again still raises a
                // change notification.
                _visibleCount = value;
                OnPropertyChanged("VisibleCount");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string property_name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }
    }
}
