using System.Linq;
using QuadaRio.Model;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.Settings.Zone
{
    /// <summary>
    /// One detector in the zone's detector selection, with its staged state.
    /// </summary>
    public class DetectorItem : BaseViewModel<Address>
    {
        private static readonly string[] AlarmModeKeys = { "config_burglary_type", "config_input_alarm_type_in1" };

        private DetectorItemState _state;
        private bool _isVisible = true;

        public DetectorItem(Context ctx, Address address) : base(ctx, address)
        {
        }

        public Address Address => Model;

        /// <summary>
        /// How the detector raises alarms, from its configuration; else its system name.
        /// </summary>
        public string AlarmModeText =>
            Address.Configs.CloudEntries.FirstOrDefault(entry => AlarmModeKeys.Contains(entry.Key))?.CurrentDisplayValue
            ?? Address.SystemName;

        public DetectorItemState State
        {
            get => _state;
            set
            {
                if (_state == value)
                    return;
                _state = value;
                OnPropertyChanged(nameof(State));
            }
        }

        /// <summary>
        /// False when the search text does not match.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                    return;
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }
    }
}
