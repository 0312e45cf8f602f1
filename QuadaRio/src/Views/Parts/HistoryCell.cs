/*
 * Code-behind for a ViewCell used as a list cell, whose constructor just loads its compiled XAML
 * layout.
 */
using QuadaRio.API;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

// ReSharper disable PossibleNullReferenceException
namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HistoryCell : ViewCell
    {
        public HistoryCell()
        {
            InitializeComponent();
        }
    }
}
