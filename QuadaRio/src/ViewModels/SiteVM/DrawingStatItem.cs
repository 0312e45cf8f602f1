/*
 * Plain value type grouping an icon, a name and a value string.
 */
namespace QuadaRio.ViewModels.SiteVM
{
    public struct DrawingStatItem
    {
        public string Icon { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
