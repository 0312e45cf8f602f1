namespace QuadaRio.ViewModels.Settings.Zone
{
    /// <summary>
    /// A detector's place relative to the edited zone. Unselected and Selected are what the server
    /// has; Add, Move and Remove are changes not yet saved. Groups are shown in this order.
    /// </summary>
    public enum DetectorItemState
    {
        Unselected,
        Selected,
        Add,
        Move,
        Remove,
    }
}
