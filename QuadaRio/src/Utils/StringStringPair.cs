/*
 * Holds an immutable pair of strings and converts implicitly from KeyValuePair<string, string>, so
 * dictionary entries can be passed or assigned directly.
 */
using System.Collections.Generic;

namespace QuadaRio.Utils
{
    public class StringStringPair
    {
        public string Key { get; }
        public string Value { get; }

        public StringStringPair(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public static implicit operator StringStringPair(KeyValuePair<string, string> kvp)
        {
            return new StringStringPair(kvp.Key, kvp.Value);
        }
    }
}
