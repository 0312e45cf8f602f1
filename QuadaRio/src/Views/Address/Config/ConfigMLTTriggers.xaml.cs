/*
 * Presents one packed BitVector32 of trigger settings as three integer selections, each kept in
 * its own two-bit section. TriggerBits is a two-way bindable property. Setting any selection
 * rewrites the whole vector. Each change to TriggerBits raises a change notification for all
 * properties, so bound controls refresh.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using QuadaRio.Resources;

using System.Collections.Specialized;

namespace QuadaRio.Views.Address.Config
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigMLTTriggers : ContentView
    {
        /// <summary>
        /// The default empty vector puts every section at 0, the first option.
        /// </summary>
        public static readonly BindableProperty TriggerBitsProperty = BindableProperty.Create(nameof(TriggerBits), typeof(BitVector32), typeof(ConfigMLTTriggers), new BitVector32(), defaultBindingMode: BindingMode.TwoWay, propertyChanged: TriggerBitsChanged);

        static void TriggerBitsChanged(BindableObject obj, object oldVal, object newVal)
        {
            (obj as ConfigMLTTriggers)?.UpdateTriggers();
        }

        readonly BitVector32.Section _rmsVelocitySection;
        readonly BitVector32.Section _rmsAccelerationSection;
        readonly BitVector32.Section _zeroPeakAccelerationSection;

        public BitVector32 TriggerBits
        {
            get => (BitVector32)GetValue(TriggerBitsProperty);
            set => SetValue(TriggerBitsProperty, value);
        }

        public int SelectedVelocity
        {
            get => TriggerBits[_rmsVelocitySection];
            set => UpdateBits(_rmsVelocitySection, value);
        }

        public int SelectedAcceleration
        {
            get => TriggerBits[_rmsAccelerationSection];
            set => UpdateBits(_rmsAccelerationSection, value);
        }

        public int SelectedZeroPeakAcceleration
        {
            get => TriggerBits[_zeroPeakAccelerationSection];
            set => UpdateBits(_zeroPeakAccelerationSection, value);
        }

        void UpdateBits(BitVector32.Section section, int value)
        {
            // BitVector32 is a struct, so it is copied, edited and assigned back.
            var bits = TriggerBits;
            bits[section] = value;
            TriggerBits = bits;
            // A null name marks every property as changed, including the derived Selected values.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// The list index is the stored section value, from 0 to 3.
        /// </summary>
        public IReadOnlyList<string> Options { get; } = new List<string>
        {
            I18n.Off,
            I18n.MLTTriggersPrewarnWarnAlarm,
            I18n.MLTTriggersWarnAlarm,
            I18n.MLTTriggersAlarm,
        };

        public ConfigMLTTriggers()
        {
            InitializeComponent();

            // Each section holds 0 to 3 in two bits, chained from the low bits upward. For
            // example, velocity 1 and acceleration 3 give Data 1 + (3 << 2) = 13.
            _rmsVelocitySection = BitVector32.CreateSection(3);
            _rmsAccelerationSection = BitVector32.CreateSection(3, _rmsVelocitySection);
            _zeroPeakAccelerationSection = BitVector32.CreateSection(3, _rmsAccelerationSection);
        }

        void UpdateTriggers() => OnPropertyChanged(null);
    }
}
