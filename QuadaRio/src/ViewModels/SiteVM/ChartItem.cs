using System.Windows.Input;
using QuadaRio.Plots;

namespace QuadaRio.ViewModels.SiteVM
{
    /// <summary>
    /// A named value for the site charts (donut slices, top lists). NavigateTo opens what the item
    /// stands for; Command is run by a DonutChart when the item's slice is tapped.
    /// </summary>
    public class ChartItem : DonutChart.IItem
    {
        public string Name { get; set; }

        public float Value { get; set; }

        public ICommand Command { get; set; }

        public bool Selected { get; set; }

        public ICommand NavigateTo { get; set; }
    }
}
