/*
 * Reads and writes alarm levels for each alarm category in Xamarin.Essentials preferences, inside
 * one shared named container, and maps device status strings onto those levels. GetLevel chooses
 * the saved fire or burglary level for a status. IsAlarmCritical then weighs that level against
 * the status prefix. Levels are stored as enum member names, not numbers, so GetSavedLevel parses
 * them back and falls back to FullAlarm on text it cannot parse.
 */
using System;
using Xamarin.Essentials;

namespace QuadaRio.Utils
{
    public static class AlarmLevelHelper
    {
        //https://docs.microsoft.com/en-us/xamarin/essentials/preferences?tabs=android
        private const string SharedName = "group.com.bravalor.quadario";

        public const string FireAlarmLevel     = "fire_alarm_level";
        public const string BurglaryAlarmLevel = "burglary_alarm_level";

        /// <summary>
        /// Integer value of the highest level, usable as the upper bound of a numeric control whose
        /// value is later passed to SaveLevel.
        /// </summary>
        public static int AlarmLevelMax => (int)AlarmLevel.FullAlarm;

        /// <summary>
        /// The default is passed as its name so Preferences.Get works on strings throughout; for
        /// example, a stored "PartialAlarm" parses to PartialAlarm.
        /// </summary>
        public static AlarmLevel GetSavedLevel(string key, AlarmLevel defaultLevel = AlarmLevel.FullAlarm)
        {
            string value = defaultLevel.ToString();
            try
            {
                value = Preferences.Get(key, value, SharedName);
            }
            catch (Exception)
            {
                Preferences.Remove(key, SharedName); // If above crashes, something of wrong type probably got stored there. Remove so it's fixed next time.
            }
            // If Preferences.Get threw, value still holds the default's name, so this call returns
            // the default; text that does not parse returns FullAlarm whatever defaultLevel is.
            if (!Enum.TryParse(value, out AlarmLevel alarmLevel))
            {
                return AlarmLevel.FullAlarm;
            }
            return alarmLevel;
        }

        /// <summary>
        /// An int that is not a defined member is saved as FullAlarm, and the name, not the number,
        /// is written, matching what GetSavedLevel parses.
        /// </summary>
        public static void SaveLevel(string key, int value)
        {
            AlarmLevel level = AlarmLevel.FullAlarm;
            if (Enum.IsDefined(typeof(AlarmLevel), (AlarmLevel)value))
            {
                level = (AlarmLevel)value;
            }
            Preferences.Set(key, level.ToString(), SharedName);
        }
        
        /// <summary>
        /// Matching is exact and case-sensitive; fire alarms and fire prealarms share one setting,
        /// while "prealarm:burglary" and any other text give Invalid.
        /// </summary>
        public static AlarmLevel GetLevel(string status)
        {
            switch (status)
            {
                case "alarm:fire":
                case "prealarm:fire":
                    return GetSavedLevel(FireAlarmLevel);
                case "alarm:burglary":
                    return GetSavedLevel(BurglaryAlarmLevel);
                default:
                    return AlarmLevel.Invalid;
            }
        }

        /// <summary>
        /// Example: with a saved fire level of PartialAlarm, "alarm:fire" is critical but
        /// "prealarm:fire" is not, since prealarms need FullAlarm.
        /// </summary>
        public static bool IsAlarmCritical(string status)
        {
            AlarmLevel level = GetLevel(status);
            if (level <= AlarmLevel.Inactive)
            {
                return false;
            }

            // Only a two-part "prefix:category" status is judged; the prefix alone picks the
            // threshold.
            string[] split = status.Split(':');
            if (split.Length == 2)
            {
                if (split[0] == "alarm" && level >= AlarmLevel.PartialAlarm ||
                    split[0] == "prealarm" && level == AlarmLevel.FullAlarm)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
