using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace QuadaRio.ViewModels.Settings.Zone
{
    /// <summary>
    /// The detectors of one state, under a header with the visible and total counts.
    /// </summary>
    public class DetectorItemGroup : List<DetectorItem>, INotifyPropertyChanged
    {
        public DetectorItemGroup(IGrouping<DetectorItemState, DetectorItem> items) : base(items)
        {
            Key = items.Key;
        }

        public DetectorItemState Key { get; }

        public string Header => App.TranslateCode($"DetectorState_{Key}", Key.ToString());

        public int VisibleCount { get; private set; }

        /// <summary>
        /// Recounts the visible detectors after a search.
        /// </summary>
        public void UpdateVisibility()
        {
            VisibleCount = this.Count(item => item.IsVisible);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleCount)));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
