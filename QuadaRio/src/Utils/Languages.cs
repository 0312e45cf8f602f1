/*
 * Keeps the selected UI language, stores its culture code in preferences under "lang", and applies
 * the resulting culture to LocalizationResourceManager. LoadLanguage records the device culture,
 * which the "System" entry uses in place of a code of its own, so GetCulture relies on
 * LoadLanguage having run first.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Essentials;

namespace QuadaRio.Utils
{
    public readonly struct Language
    {
        public Language(string name, string ci)
        {
            this.Name = name;
            this.CI = ci;
        }

        public string Name { get; }
        public string CI { get; }
    }

    public static class Languages
    {
        private static readonly Language SystemLanguage = new Language("System", "");

        private static readonly List<Language> All = new List<Language>
        {
            SystemLanguage,
            new Language("English", "en"),
            new Language("Svenska", "sv")
        };

        public static IEnumerable<string> Names => All.Select(lang => lang.Name);

        private static Language _currentLanguage;

        private static string _systemCulture;

        public static void LoadLanguage()
        {
            _systemCulture = CultureInfo.CurrentCulture.Name;
            SetLanguage(Preferences.ContainsKey("lang") ? Preferences.Get("lang", "") : SystemLanguage.Name);
        }

        public static void SetLanguage(string lang)
        {
            // Matches by display name or culture code; an unknown value such as "de" gives a
            // default struct with a null Name, which falls back to System, while "sv" selects
            // Svenska.
            Language match = All.FirstOrDefault(l => l.Name == lang || l.CI == lang);
            _currentLanguage = string.IsNullOrEmpty(match.Name) ? SystemLanguage : match;

            // Stores the code rather than the name; LoadLanguage later passes it back to
            // SetLanguage, which matches it on CI.
            Preferences.Set("lang", _currentLanguage.CI);
            LocalizationResourceManager.Current.CurrentCulture = GetCulture();
        }

        public static CultureInfo GetCulture() =>
            CultureInfo.GetCultureInfo(_currentLanguage.CI == "" ? _systemCulture : _currentLanguage.CI);

        /// <summary>
        /// Before any language is set, the default struct has a null Name, so "System" is returned.
        /// </summary>
        public static string GetLanguageName () => _currentLanguage.Name ?? "System";
    }
}
