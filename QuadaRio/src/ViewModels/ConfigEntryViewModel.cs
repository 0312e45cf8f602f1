using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels
{
    /// <summary>
    /// Edits one setting of an address in ConfigEditPage. The editor shown follows the setting's
    /// kind; the edited value (internal form) is sent to the address only by OkCommand.
    /// </summary>
    public class ConfigEntryViewModel : BaseViewModel
    {
        private ConfigEntry _entry;
        private object _value;
        private string _stringValue;
        private Location _searchLocation;
        private bool _applyingEntry;

        public ConfigEntryViewModel(Context ctx) : base(ctx)
        {
            OkCommand = new AsyncCommand(Save);
            EntryUnfocusCommand = new Command(ParseNumericEntry);
            AddressSearch = new AsyncCommand(text => Search(text as string));
            SelectOption = new Command(value => { _value = value; OnPropertyChanged(nameof(EnumOptions)); });
        }

        /// <summary>
        /// The setting to edit; editing starts from its pending value, else its current value.
        /// </summary>
        public ConfigEntry Entry
        {
            get => _entry;
            set
            {
                _entry = value;
                _value = value?.PendingValue ?? value?.CurrentValue;
                // Thresholds are edited in place, so the entry's own object is left untouched.
                if (_value is MLTThresholds thresholds)
                    _value = new MLTThresholds(thresholds);
                _stringValue = Kind is NumericConfig ? FormatNumeric() : _value?.ToString();
                // While the editors take the new entry, a slider clamps its value to its previous
                // range and writes that back; such writes are not edits.
                _applyingEntry = true;
                OnPropertyChanged(null);
                _applyingEntry = false;
            }
        }

        private IConfigKind Kind => Entry?.Kind;

        public AsyncCommand OkCommand { get; }
        public ICommand EntryUnfocusCommand { get; }
        public AsyncCommand AddressSearch { get; }
        private ICommand SelectOption { get; }

        #region Enum

        public bool ShowEnumControls => Kind is IEnumConfig;

        public IEnumerable<ConfigEntryEnumOption> EnumOptions => (Kind as IEnumConfig)?.Values.Select(value => new ConfigEntryEnumOption
        {
            Value = value,
            String = Kind.InternalToDisplay(value),
            Selected = Equals(value, _value),
            Command = SelectOption,
        }).ToList();

        #endregion

        #region String and numeric

        public bool ShowStringEntry => Kind is StringConfig;
        public Keyboard StringKeyboard => (Kind as StringConfig)?.Keyboard ?? Keyboard.Default;

        public string StringValue
        {
            get => _stringValue;
            set
            {
                _stringValue = value;
                if (Kind is StringConfig)
                    _value = value ?? "";
            }
        }

        public bool ShowNumericEntry => Kind is NumericConfig;

        /// <summary>
        /// Only a bounded range gets a slider: the unbounded default (±1e6) does not.
        /// </summary>
        public bool ShowSlider => Kind is NumericConfig numeric && numeric.Max - numeric.Min <= 100000;

        public double NumericMin => (Kind as NumericConfig)?.Min ?? 0;
        public double NumericMax => (Kind as NumericConfig)?.Max ?? 1;

        public double NumericValue
        {
            get => _value is double d ? d : NumericMin;
            set
            {
                if (_applyingEntry || !(Kind is NumericConfig numeric))
                    return;
                value = Math.Round(Math.Max(numeric.Min, Math.Min(numeric.Max, value)), numeric.Integer ? 0 : numeric.Decimals);
                _value = value;
                _stringValue = FormatNumeric();
                OnPropertyChanged(nameof(NumericValue));
                OnPropertyChanged(nameof(StringValue));
            }
        }

        private string FormatNumeric()
        {
            var numeric = (NumericConfig)Kind;
            return _value is double d ? d.ToString(numeric.Integer ? "F0" : "F" + numeric.Decimals, CultureInfo.CurrentCulture) : "";
        }

        /// <summary>
        /// Takes the typed number when the numeric entry loses focus; text that is no number
        /// brings back the last value.
        /// </summary>
        private void ParseNumericEntry()
        {
            if (!(Kind is NumericConfig))
                return;
            if (double.TryParse(_stringValue, NumberStyles.Float, CultureInfo.CurrentCulture, out var d))
                NumericValue = d;
            else
            {
                _stringValue = FormatNumeric();
                OnPropertyChanged(nameof(StringValue));
            }
        }

        #endregion

        #region MLT

        public bool ShowMLTThresholds => Kind is MLTThresholdsConfig;
        public MLTThresholds MLTThresholdsValue => _value as MLTThresholds;

        public bool ShowMLTTriggers => Kind is MLTTriggerConfig;

        public BitVector32 BitVectorValue
        {
            get => _value is BitVector32 bits ? bits : new BitVector32();
            set => _value = value;
        }

        #endregion

        #region Map

        public bool ShowMapEntry => Kind is LatLngConfig;

        public Position LatLngValue
        {
            get => _value is Position position ? position : new Position();
            set => _value = value;
        }

        /// <summary>
        /// Where the map should move after an address search.
        /// </summary>
        public Location SearchLocation
        {
            get => _searchLocation;
            private set
            {
                _searchLocation = value;
                OnPropertyChanged(nameof(SearchLocation));
            }
        }

        private async Task Search(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            var locations = await Geocoding.GetLocationsAsync(text);
            var location = locations?.FirstOrDefault();
            if (location != null)
                SearchLocation = location;
        }

        #endregion

        /// <summary>
        /// Sends the edited value to the address in the server's form; a typed number (the entry
        /// may still have focus) and typed threshold overrides are applied first.
        /// </summary>
        private async Task Save()
        {
            ParseNumericEntry();
            if (Entry?.Address == null || _value == null)
                return;
            if (_value is MLTThresholds thresholds)
                thresholds.ApplyBuffer();
            var serverValue = Convert.ToString(Kind.InternalToServer(_value), CultureInfo.InvariantCulture);
            await Entry.Address.ChangeConfig(Entry.Key, serverValue, Entry.HardwareConfig);
        }
    }
}
