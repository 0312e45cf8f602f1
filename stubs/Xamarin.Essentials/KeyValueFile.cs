// Stand-in for Xamarin.Essentials' Android build: the store behind Preferences and SecureStorage,
// one file under the app data folder, one entry a line: group, key, type and value, tab separated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Xamarin.Essentials
{
    sealed class KeyValueFile
    {
        readonly string fileName;
        readonly object gate = new object();

        public KeyValueFile(string fileName) => this.fileName = fileName;

        string FilePath => Path.Combine(AppData.Directory, fileName);

        // Every call reads the file again, so a change of QUADARIO_DATA_DIR or another process's
        // write is seen at once.
        public T Use<T>(Func<Dictionary<(string, string), (string Type, string Value)>, T> action, bool write)
        {
            lock (gate)
            {
                var path = FilePath;
                var entries = new Dictionary<(string, string), (string, string)>();
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        var f = line.Split('\t');
                        if (f.Length == 4)
                            entries[(Unescape(f[0]), Unescape(f[1]))] = (f[2], Unescape(f[3]));
                    }
                }
                var result = action(entries);
                if (write)
                {
                    var lines = new List<string>();
                    foreach (var e in entries)
                        lines.Add(Escape(e.Key.Item1) + "\t" + Escape(e.Key.Item2) + "\t" + e.Value.Item1 + "\t" + Escape(e.Value.Item2));
                    File.WriteAllLines(path, lines, Encoding.UTF8);
                }
                return result;
            }
        }

        static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    var c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else
                    sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
