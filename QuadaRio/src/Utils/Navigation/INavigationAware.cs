namespace QuadaRio.Utils.Navigation
{
    /// <summary>
    /// Told when its page is left or shown; implemented by pages or their view models.
    /// </summary>
    public interface INavigationAware
    {
        void OnNavigatedFrom(NavigationParameters parameters);

        void OnNavigatedTo(NavigationParameters parameters);
    }
}
