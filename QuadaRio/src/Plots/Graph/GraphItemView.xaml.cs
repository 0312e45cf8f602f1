/*
 * Code-behind for a Xamarin.Forms view whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Plots.Graph
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GraphItemView : ContentView
    {
        public GraphItemView()
        {
            // Builds the children declared in XAML; without this call the view stays empty.
            InitializeComponent();
        }
    }
}
