namespace QuadaRio.Controls.Effects
{
    /// <summary>
    /// Mouse cursor shown over a view with a HoverCursorEffect.
    /// </summary>
    public enum Cursor
    {
        Default,
        Pointer,
    }
}
