using System.ComponentModel;

namespace QuadaRio.Controls
{
    /// <summary>
    /// One trigger choice of a TriggerSelector: the filter code and its display name. ShowInPicker
    /// notifies, because the picker binds its entries' visibility to it.
    /// </summary>
    public class FilterOption : INotifyPropertyChanged
    {
        public FilterOption(string filter, string name)
        {
            Filter = filter;
            // The name comes as a translation code, e.g. "status_alarm_fire".
            Name = App.TranslateCode(name, name);
        }

        public string Filter { get; }

        public string Name { get; }

        private bool _showInPicker = true;
        public bool ShowInPicker
        {
            get => _showInPicker;
            set
            {
                if (_showInPicker == value)
                    return;
                _showInPicker = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowInPicker)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
