/*
 * Shows threshold settings for the three axes X, Y and Z and lets a profile be picked for them.
 * Setting the bindable Thresholds to a non-null value builds one ThresholdAxis per axis from those
 * thresholds, that axis's getter and the selected profile's data. It then tells bindings that
 * every property changed. Picking another profile later pushes its data into the existing axes.
 * Until Thresholds is set there are no axes, so a profile choice only takes effect once they are
 * built.
 */
using System.Collections.Generic;
using QuadaRio.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Address.Config
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigMLTThresholds : ContentView
    {
        public static readonly BindableProperty ThresholdsProperty = BindableProperty.Create("Thresholds",
                typeof(MLTThresholds), typeof(ConfigMLTThresholds), null, BindingMode.OneWay, null, ThresholdChanged);

        /// <summary>
        /// Null values are ignored, so clearing Thresholds keeps the axes built from the previous
        /// value.
        /// </summary>
        static void ThresholdChanged(BindableObject obj, object oldVal, object newVal)
        {
            ConfigMLTThresholds selector = obj as ConfigMLTThresholds;
            if (newVal != null)
            {
                selector?.ThresholdsSet();
            }
        }

        public MLTThresholds Thresholds
        {
            get => (MLTThresholds)GetValue(ThresholdsProperty);
            set => SetValue(ThresholdsProperty, value);
        }

        public List<Profile> Profiles { get; }

        Profile _selectedProfile;
        public Profile SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                _selectedProfile = value;
                // In the constructor this runs while Axises is still empty, so it only records the
                // default choice.
                ProfileChanged();
            }
        }

        public bool ShowConfigData => false;
        public string ConfigData => "";

        /// <summary>
        /// The only entry in Profiles, also selected at construction.
        /// </summary>
        public Profile DefaultProfile { get; } = new Profile()
        {
            Name = "ISO 10816-3",
            Data = MLTThresholds.Parse("0E1C2D25832064258320640E1C2D25832064258320640E1C2D2583206425832064")
        };

        public List<ThresholdAxis> Axises { get; private set; } = new List<ThresholdAxis>();

        public ConfigMLTThresholds()
        {
            InitializeComponent();
            Profiles = new List<Profile>()
            {
                DefaultProfile
            };
            SelectedProfile = DefaultProfile;
        }

        void ProfileChanged()
        {
            if (SelectedProfile != null)
            {
                Axises.ForEach(axis => axis.SetProfile(SelectedProfile.Data));
            }
        }

        void ThresholdsSet()
        {
            // Each new axis starts from the currently selected profile's data.
            MLTThresholds profile = SelectedProfile.Data;
            Axises = new List<ThresholdAxis>()
            {
                new ThresholdAxis("X", Thresholds, MLTThresholds.GetX, profile),
                new ThresholdAxis("Y", Thresholds, MLTThresholds.GetY, profile),
                new ThresholdAxis("Z", Thresholds, MLTThresholds.GetZ, profile),
            };
            // A null property name signals that every property changed, so bindings re-read
            // Axises, whose setter raises no notification itself.
            OnPropertyChanged(null);
        }
    }
}
