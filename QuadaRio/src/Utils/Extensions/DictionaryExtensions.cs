/*
 * Adds small dictionary helpers: add only when a key is absent, read with a fallback, find a key
 * by its value, and remove several keys at once.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuadaRio.Utils.Extensions
{
    public static class DictionaryExtensions
    {
        public static void AddIfNotContains<TKey, TVal>(this Dictionary<TKey, TVal> dictionary, TKey key, TVal val)
        {
            // When the key already exists, its old value is kept and the new one is dropped
            // without an exception.
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, val);
            }
        }

        public static TVal GetOrDefault<TKey,TVal>(this IReadOnlyDictionary<TKey, TVal> dictionary, TKey key, TVal defaultVal = default(TVal))
        {
            if (dictionary.TryGetValue(key, out var ret))
            {
                return ret;
            }

            return defaultVal;
        }

        public static TKey GetKeyFromVal<TKey, TVal>(this IReadOnlyDictionary<TKey, TVal> dictionary, TVal val)
        {
            // This scans entries in enumeration order. If no value matches, the default
            // KeyValuePair gives default(TKey), such as null or 0.
            return dictionary.FirstOrDefault(x => Equals(x.Value, val)).Key;
        }

        public static void RemoveAll<TKey, TVal>(this IDictionary<TKey, TVal> dictionary, params TKey[] keys)
        {
            foreach (var key in keys)
            {
                dictionary.Remove(key);
            }
        }
    }
}
