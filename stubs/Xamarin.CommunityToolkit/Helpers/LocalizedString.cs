// Stand-in for Xamarin.CommunityToolkit.Helpers.LocalizedString: a text made on demand that
// tells its bindings to read it again when the culture changes.
using System;
using System.ComponentModel;

namespace Xamarin.CommunityToolkit.Helpers
{
    public class LocalizedString : INotifyPropertyChanged
    {
        readonly Func<string> generator;

        public LocalizedString(Func<string> generator)
        {
            this.generator = generator;
            LocalizationResourceManager.Current.Register(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Localized => generator();

        public static implicit operator LocalizedString(Func<string> func) => new LocalizedString(func);

        internal void OnCultureChanged() =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Localized)));
    }
}
