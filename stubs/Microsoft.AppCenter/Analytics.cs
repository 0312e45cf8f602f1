// Stand-in for the Microsoft.AppCenter.Analytics namespace, which the app imports but takes nothing from.
namespace Microsoft.AppCenter.Analytics
{
    static class NamespaceAnchor
    {
    }
}
