namespace QuadaRio.Utils
{
    /// <summary>
    /// Receives the batched changes of a source it subscribed to through ChangeSignalService.
    /// </summary>
    public interface IChangeSignalResponder
    {
        void OnChangeSignaled(object source, string[] changes);
    }
}
