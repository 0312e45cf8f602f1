/*
 * Builds the bindable threshold rows for one axis. The selector picks that axis's MLTAxisThreshold
 * out of both the edited thresholds and the profile. Each of the three measures (RMS velocity, RMS
 * acceleration and zero-peak acceleration) gets a ThresholdLevels that pairs the edited values
 * with the profile's. SetProfile reuses the stored selector to push a new profile into those same
 * three objects without rebuilding them.
 */
using System;
using System.Collections.Generic;
using QuadaRio.Resources;
using QuadaRio.Utils;
using Xamarin.Forms;

namespace QuadaRio.Views.Address.Config
{
    public class ThresholdAxis : BindableObject
    {
        /// <summary>
        /// Kept so SetProfile picks the same axis out of any later profile.
        /// </summary>
        private readonly Func<MLTThresholds, MLTAxisThreshold> _profileSelector;

        private ThresholdLevels RMSVelocity { get; }
        private ThresholdLevels RMSAcceleration { get; }
        private ThresholdLevels ZeroPeak { get; }
        public List<ThresholdLevels> Levels { get; }
        public string Name { get; }

        public ThresholdAxis(string name, MLTThresholds thresholds, Func<MLTThresholds, MLTAxisThreshold> profileSelector, MLTThresholds profile)
        {
            _profileSelector = profileSelector;
            Name = name;
            var axisThresholds = profileSelector(thresholds);
            var profileThresholds = profileSelector(profile);

            RMSVelocity = new ThresholdLevels(I18n.extra_mlt_rms_vel + " (mm/s)", axisThresholds.RMSVelocity, profileThresholds.RMSVelocity);
            RMSAcceleration = new ThresholdLevels(I18n.extra_mlt_rms_acc + " (m/s²)", axisThresholds.RMSAcceleration, profileThresholds.RMSAcceleration);
            ZeroPeak = new ThresholdLevels(I18n.extra_mlt_peak_acc + " (m/s²)", axisThresholds.ZeroPeakAcceleration, profileThresholds.ZeroPeakAcceleration);

            // The three private properties hold the same objects as this list, so SetProfile
            // updates the instances already exposed through Levels.
            Levels = new List<ThresholdLevels>{ RMSVelocity, RMSAcceleration, ZeroPeak };
        }

        public void SetProfile(MLTThresholds profile)
        {
            var profileThresholds = _profileSelector(profile);
            RMSVelocity.SetProfile(profileThresholds.RMSVelocity);
            RMSAcceleration.SetProfile(profileThresholds.RMSAcceleration);
            ZeroPeak.SetProfile(profileThresholds.ZeroPeakAcceleration);
        }
    }
}
