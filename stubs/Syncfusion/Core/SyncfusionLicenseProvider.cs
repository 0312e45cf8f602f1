// Stand-in for Syncfusion.Licensing.SyncfusionLicenseProvider: registration keeps the key; no key is ever valid here.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static string RegisteredKey { get; private set; }

        public static void RegisterLicense(string licenseKey) => RegisteredKey = licenseKey;
    }
}
