namespace QuadaRio.Services
{
    /// <summary>
    /// Platform service (DependencyService) showing short-lived messages such as toasts.
    /// </summary>
    public interface IMessageService
    {
        void ShortAlert(string message, string title = null);

        void LongAlert(string message);
    }
}
