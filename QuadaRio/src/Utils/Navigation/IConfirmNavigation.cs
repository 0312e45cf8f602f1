namespace QuadaRio.Utils.Navigation
{
    /// <summary>
    /// Asked before its page is left; false keeps the page.
    /// </summary>
    public interface IConfirmNavigation
    {
        bool CanNavigate(NavigationParameters parameters);
    }
}
