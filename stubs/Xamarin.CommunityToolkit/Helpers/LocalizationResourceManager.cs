// Stand-in for Xamarin.CommunityToolkit.Helpers.LocalizationResourceManager: the app's strings
// for the chosen culture; a change of culture tells every listener and every LocalizedString.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Xamarin.CommunityToolkit.Helpers
{
    public class LocalizationResourceManager : INotifyPropertyChanged
    {
        static readonly Lazy<LocalizationResourceManager> current =
            new Lazy<LocalizationResourceManager>(() => new LocalizationResourceManager());

        public static LocalizationResourceManager Current => current.Value;

        ResourceManager resourceManager;
        CultureInfo currentCulture = CultureInfo.CurrentUICulture;
        readonly List<WeakReference<LocalizedString>> strings = new List<WeakReference<LocalizedString>>();
        int pruneAt = 64;

        LocalizationResourceManager()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Init(ResourceManager resource) => resourceManager = resource;

        public string this[string text] => resourceManager?.GetString(text, CurrentCulture);

        public CultureInfo CurrentCulture
        {
            get => currentCulture;
            set
            {
                currentCulture = value;
                Invalidate();
            }
        }

        // The app's own listeners first (they keep other caches in step), then the strings.
        void Invalidate()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            var alive = new List<LocalizedString>();
            lock (strings)
            {
                strings.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in strings)
                    if (w.TryGetTarget(out var s))
                        alive.Add(s);
            }
            foreach (var s in alive)
                s.OnCultureChanged();
        }

        // Held weakly, so a LocalizedString lives no longer than the model that owns it.
        internal void Register(LocalizedString localizedString)
        {
            lock (strings)
            {
                if (strings.Count >= pruneAt)
                {
                    strings.RemoveAll(w => !w.TryGetTarget(out _));
                    pruneAt = Math.Max(64, strings.Count * 2);
                }
                strings.Add(new WeakReference<LocalizedString>(localizedString));
            }
        }
    }
}
