namespace QuadaRio.Utils.Navigation
{
    /// <summary>
    /// Called once when its page has left the navigation for good.
    /// </summary>
    public interface IDestructible
    {
        void Destroy();
    }
}
