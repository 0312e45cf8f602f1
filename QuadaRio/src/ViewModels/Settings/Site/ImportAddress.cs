using System.ComponentModel;
using System.Windows.Input;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace QuadaRio.ViewModels.Settings.Site
{
    /// <summary>
    /// One row of an imported CSV file. Its JSON form (AddressID, Name) is an entry of the address
    /// list the cloud adds to a site; tapping the row toggles its selection.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ImportAddress : INotifyPropertyChanged
    {
        private bool _isSelected;

        public ImportAddress()
        {
            TappedAction = new Command(() => IsSelected = !IsSelected);
        }

        [JsonProperty("AddressID")]
        public string Address { get; set; }

        [JsonProperty]
        public string Name { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public ICommand TappedAction { get; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
