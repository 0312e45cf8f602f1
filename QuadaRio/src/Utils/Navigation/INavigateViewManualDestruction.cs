namespace QuadaRio.Utils.Navigation
{
    /// <summary>
    /// Marks a page that is pushed again and again by its owner, so navigation never destroys it.
    /// </summary>
    public interface INavigateViewManualDestruction
    {
    }
}
