// Stand-in for Xamarin.CommunityToolkit.Helpers.WeakEventManagerExtensions: raising an event kept
// in a Xamarin.Forms WeakEventManager.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class WeakEventManagerExtensions
    {
        public static void RaiseEvent(this WeakEventManager weakEventManager, object sender, object eventArgs, string eventName) =>
            weakEventManager.HandleEvent(sender, eventArgs, eventName);
    }
}
