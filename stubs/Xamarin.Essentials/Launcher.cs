// Stand-in for Xamarin.Essentials.Launcher (Android build): hands a URI to the system, which here
// means printing it and keeping it in the list of opened URIs.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        static readonly List<string> opened = new List<string>();

        public static IReadOnlyList<string> OpenedUris
        {
            get { lock (opened) return opened.ToArray(); }
        }

        public static Task OpenAsync(string uri)
        {
            var parsed = new Uri(uri);
            lock (opened)
                opened.Add(parsed.ToString());
            Console.WriteLine($"Launcher: open {parsed}");
            return Task.CompletedTask;
        }
    }
}
