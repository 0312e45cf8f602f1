/*
 * Content view whose compiled XAML layout is built by InitializeComponent in the int constructor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Overview : ContentView
    {
        /// <summary>
        /// Passes 0 to the int constructor, so both constructors build the layout.
        /// </summary>
        public Overview() : this(0)
        {
        }

        public Overview(int projectId)
        {
            InitializeComponent();
        }
    }
}
