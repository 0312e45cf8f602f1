// Stand-in for the namespace Syncfusion.XForms.Graphics: AddressView.xaml declares it and uses nothing from it,
// so only the namespace is kept present.
namespace Syncfusion.XForms.Graphics
{
    internal static class GraphicsNamespace
    {
    }
}
