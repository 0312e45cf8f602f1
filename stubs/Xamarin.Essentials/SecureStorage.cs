// Stand-in for Xamarin.Essentials.SecureStorage (Android build): strings by key, kept in their
// own file under the app data folder (no key store on this machine, so not encrypted).
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        static readonly KeyValueFile store = new KeyValueFile("securestorage.txt");

        public static Task<string> GetAsync(string key) =>
            Task.FromResult(store.Use(e => e.TryGetValue(("", key), out var v) ? v.Value : null, false));

        public static Task SetAsync(string key, string value)
        {
            store.Use(e => e[("", key)] = ("string", value), true);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => store.Use(e => e.Remove(("", key)), true);
    }
}
