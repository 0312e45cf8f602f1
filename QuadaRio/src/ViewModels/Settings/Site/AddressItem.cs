using QuadaRio.Model;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.Settings.Site
{
    /// <summary>
    /// One address in the site's address list, which the user can select for removal.
    /// </summary>
    public class AddressItem : BaseViewModel<Address>
    {
        private readonly AddressListViewModel _parent;
        private bool _isSelected;

        public AddressItem(AddressListViewModel parent, Address address) : base(parent.Ctx, address)
        {
            _parent = parent;
        }

        public Address Address => Model;

        /// <summary>
        /// A change is reported to the list, which updates its selection texts and commands.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                _parent.ItemChanged();
            }
        }
    }
}
