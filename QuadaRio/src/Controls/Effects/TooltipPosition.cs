namespace QuadaRio.Controls.Effects
{
    /// <summary>
    /// Where a TooltipEffect shows its text relative to the view.
    /// </summary>
    public enum TooltipPosition
    {
        Bottom,
    }
}
