/*
 * Backs one editable row of three threshold fields (pre-warn, warn, alarm) as bindable strings.
 * Each field reads and writes a buffer in Levels, where -1 means empty. SetProfile reconciles
 * those buffers and the level values against a newly chosen profile, then raises change
 * notifications for every field.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using QuadaRio.Utils;
using Xamarin.Forms;

namespace QuadaRio.Views.Address.Config
{
    public class ThresholdLevels : BindableObject
    {

        public MLTThresholdLevels Levels { get; }
        public MLTThresholdLevels ProfileLevels { get; private set; }
        public string Name { get; }

        public ThresholdLevels(string name, MLTThresholdLevels levels, MLTThresholdLevels profileLevels)
        {
            Name = name;
            Levels = levels;
            SetProfile(profileLevels);
        }

        public string PreWarn
        {
            get => GetLevel(Levels.PreWarnBuffer);
            set => SetLevel(value, i => Levels.PreWarnBuffer = i);
        }
        
        public string Warn
        {
            get => GetLevel(Levels.WarnBuffer);
            set => SetLevel(value, i => Levels.WarnBuffer = i);
        }
        
        public string Alarm
        {
            get => GetLevel(Levels.AlarmBuffer);
            set => SetLevel(value, i => Levels.AlarmBuffer = i);
        }

        /// <summary>
        /// Any buffer of -1 or below shows as an empty field; 2.5 shows as "2.5" in a culture whose
        /// decimal separator is '.'.
        /// </summary>
        private static string GetLevel(decimal buffer)
        {
            return buffer > -1
                ? buffer.ToString(CultureInfo.CurrentCulture)
                : "";
        }

        /// <summary>
        /// CallerMemberName supplies PreWarn, Warn or Alarm, so only that field is notified. Empty
        /// or whitespace input stores -1 and clears the override. Unparsable input returns without
        /// storing or notifying, so the buffer keeps its last valid value.
        /// </summary>
        private void SetLevel(string input, System.Action<decimal> setter, [CallerMemberName] string? propertyName = null)
        {
            if (input.EndsWith(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
            {
                // When entering decimals, allow the users to type 1.0 without loosing the .0
                return;
            }
            
            if (string.IsNullOrWhiteSpace(input))
            {
                setter(-1);
            }
            else
            {
                bool valid = decimal.TryParse(input, 
                    NumberStyles.AllowDecimalPoint | 
                    NumberStyles.AllowLeadingSign |
                    NumberStyles.AllowLeadingWhite |
                    NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowExponent,
                    CultureInfo.CurrentCulture,out var level);

                if (!valid)
                {
                    return;
                }

                setter(level);
            }
            OnPropertyChanged(propertyName);
        }

        public void SetProfile(MLTThresholdLevels profile)
        {
            // An unset buffer takes the new profile value only if the current value matched the
            // old profile; otherwise it keeps the current value. A set buffer equal to the old
            // profile moves to the new one, and any other buffer stays. E.g. with old 2 and new 3,
            // buffer 4 gives 4 and buffer 2 gives 3.
            decimal Level(decimal current, decimal buffer, decimal oldProfile, decimal newProfile)
            {
                if (buffer <= -1)
                {
                    if (current == oldProfile)
                    {
                        return newProfile;
                    }

                    return current;
                }

                if (buffer == oldProfile)
                {
                    return newProfile;
                }

                return buffer;
            }

            // On the constructor's call ProfileLevels is still null, so the new profile also
            // serves as the old one.
            var oldProfile = ProfileLevels ?? profile;

            // A level that still equals the old profile's value follows the profile to its new
            // value; a differing level is kept.
            if (Levels.PreWarn == oldProfile.PreWarn)
            {
                Levels.PreWarn = profile.PreWarn;
            }

            if (Levels.Warn == oldProfile.Warn)
            {
                Levels.Warn = profile.Warn;
            }

            if (Levels.Alarm == oldProfile.Alarm)
            {
                Levels.Alarm = profile.Alarm;
            }
            
            var preWarnLevel = Level(Levels.PreWarn, Levels.PreWarnBuffer, oldProfile.PreWarn, profile.PreWarn);
            // A result equal to the profile clears the buffer so the field shows empty; anything
            // else becomes an override. E.g. old 2, new 3, PreWarn 5, buffer -1: Level returns 5,
            // so PreWarnBuffer becomes 5.
            if (preWarnLevel != profile.PreWarn)
            {
                Levels.PreWarnBuffer = preWarnLevel;
            }
            else
            {
                Levels.PreWarnBuffer = -1;
            }

            var warnLevel = Level(Levels.Warn, Levels.WarnBuffer, oldProfile.Warn, profile.Warn);
            if (warnLevel != profile.Warn)
            {
                Levels.WarnBuffer = warnLevel;
            }
            else
            {
                Levels.WarnBuffer = -1;
            }
            
            var alarmLevel = Level(Levels.Alarm, Levels.AlarmBuffer, oldProfile.Alarm, profile.Alarm);
            if (alarmLevel != profile.Alarm)
            {
                Levels.AlarmBuffer = alarmLevel;
            }
            else
            {
                Levels.AlarmBuffer = -1;
            }

            // Stored last so the next call compares against this profile as the old one.
            ProfileLevels = profile;
            OnPropertyChanged(nameof(ProfileLevels));
            OnPropertyChanged(nameof(PreWarn));
            OnPropertyChanged(nameof(Warn));
            OnPropertyChanged(nameof(Alarm));
        }
    }
}
