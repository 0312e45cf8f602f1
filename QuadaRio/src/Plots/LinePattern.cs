namespace QuadaRio.Plots
{
    /// <summary>
    /// Dash style of a plotted line; LinePatternExtension turns it into a dash array.
    /// </summary>
    public enum LinePattern
    {
        Solid,
        LongDash,
        ShortDash,
        Dot,
        DashDot,
    }
}
