// Stand-in for Xamarin.Essentials.Preferences (Android build): typed values by key, in named
// groups, kept in a file under the app data folder.
using System;
using System.Globalization;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly KeyValueFile store = new KeyValueFile("preferences.txt");

        public static bool ContainsKey(string key) => ContainsKey(key, null);

        public static bool ContainsKey(string key, string sharedName) =>
            store.Use(e => e.ContainsKey((sharedName ?? "", key)), false);

        public static void Remove(string key) => Remove(key, null);

        public static void Remove(string key, string sharedName) =>
            store.Use(e => e.Remove((sharedName ?? "", key)), true);

        public static string Get(string key, string defaultValue) => Get(key, defaultValue, null);

        public static string Get(string key, string defaultValue, string sharedName) =>
            Read(key, sharedName, "string", v => v, defaultValue);

        public static int Get(string key, int defaultValue) => Get(key, defaultValue, null);

        public static int Get(string key, int defaultValue, string sharedName) =>
            Read(key, sharedName, "int", v => int.Parse(v, CultureInfo.InvariantCulture), defaultValue);

        public static void Set(string key, string value) => Set(key, value, null);

        // A null value removes the key, so a later Get gives the default again.
        public static void Set(string key, string value, string sharedName)
        {
            if (value == null)
                Remove(key, sharedName);
            else
                Write(key, sharedName, "string", value);
        }

        public static void Set(string key, int value) => Set(key, value, null);

        public static void Set(string key, int value, string sharedName) =>
            Write(key, sharedName, "int", value.ToString(CultureInfo.InvariantCulture));

        // A value stored as another type can't be read as this one, as on the device.
        static T Read<T>(string key, string sharedName, string type, Func<string, T> parse, T defaultValue) =>
            store.Use(e =>
            {
                if (!e.TryGetValue((sharedName ?? "", key), out var entry))
                    return defaultValue;
                if (entry.Type != type)
                    throw new InvalidCastException($"Preference '{key}' holds a {entry.Type}, not a {type}.");
                return parse(entry.Value);
            }, false);

        static void Write(string key, string sharedName, string type, string value) =>
            store.Use(e => e[(sharedName ?? "", key)] = (type, value), true);
    }
}
