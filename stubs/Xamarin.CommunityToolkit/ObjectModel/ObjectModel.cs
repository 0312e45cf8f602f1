// Stand-in for the Xamarin.CommunityToolkit.ObjectModel namespace, which the app imports but
// takes nothing from (its own QuadaRio.Utils.AsyncCommand must stay unambiguous).
namespace Xamarin.CommunityToolkit.ObjectModel
{
    static class NamespaceAnchor
    {
    }
}
