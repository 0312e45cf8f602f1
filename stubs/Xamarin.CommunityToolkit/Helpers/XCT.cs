// Stand-in for Xamarin.CommunityToolkit.Helpers.XCT: the toolkit's start-up call from the head.
// Its types need no platform set-up here, so it only makes sure the string manager exists.
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init() => _ = LocalizationResourceManager.Current;
    }
}
