/*
 * Saves and loads a login username and password through Xamarin.Essentials secure storage under
 * two fixed keys. On WPF it does nothing, and reads return (null, null).
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace QuadaRio.Utils
{
    static class SecureStorage
    {
        public static async Task<(string, string)> GetStoredCredentials()
        {
            if (Device.RuntimePlatform == Device.WPF)
            {
                return (null, null);
            }

            // A value is null when its key was never stored or has been removed.
            var username = await Xamarin.Essentials.SecureStorage.GetAsync("login-username");
            var password = await Xamarin.Essentials.SecureStorage.GetAsync("login-password");
            return (username, password);
        }

        public static async Task SetStoredCredentials(string username, string password)
        {
            if (Device.RuntimePlatform != Device.WPF)
            {
                // A blank or whitespace value deletes the key instead of storing it, so a later
                // read returns null for that value.
                if (string.IsNullOrWhiteSpace(username))
                {
                    Xamarin.Essentials.SecureStorage.Remove("login-username");
                }
                else
                {
                    await Xamarin.Essentials.SecureStorage.SetAsync("login-username", username);
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    Xamarin.Essentials.SecureStorage.Remove("login-password");
                }
                else
                {
                    await Xamarin.Essentials.SecureStorage.SetAsync("login-password", password);
                }
            }
        }
    }
}
