using System.Windows.Input;

namespace QuadaRio.ViewModels
{
    /// <summary>
    /// One choice of an enum setting in ConfigEditPage; tapping it runs Command with Value.
    /// </summary>
    public class ConfigEntryEnumOption
    {
        public ICommand Command { get; set; }
        public object Value { get; set; }
        public bool Selected { get; set; }
        public string String { get; set; }
    }
}
