// Stand-in for Android.Provider.Settings (Mono.Android): the system settings screens an app can open.
namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionNotificationPolicyAccessSettings = "android.settings.NOTIFICATION_POLICY_ACCESS_SETTINGS";
    }
}
