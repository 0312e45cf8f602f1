// Stand-in for ZXing.Net.Mobile: the ZXing.Mobile namespace the app imports (it takes nothing
// from it) and the Android Forms start-up call of the head. No scanner view is used, so there is
// no camera renderer to register.
namespace ZXing.Mobile
{
    static class NamespaceAnchor
    {
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}
