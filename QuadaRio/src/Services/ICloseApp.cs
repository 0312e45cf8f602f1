namespace QuadaRio.Services
{
    /// <summary>
    /// Platform service (DependencyService) that closes the app.
    /// </summary>
    public interface ICloseApp
    {
        void Close();
    }
}
