/*
 * Sends users who have at least one site to the context's site picker, both when the page is newly
 * navigated to and when back is pressed. Users without sites on Android get a
 * press-back-twice-to-quit flow, timed by one shared timestamp.
 */
using Syncfusion.SfChart.XForms;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.Services;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.Utils.Navigation;
using QuadaRio.ViewModels.Settings;

namespace QuadaRio.Views.Main
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomePage : X2ContentPage, INavigationAware
    {
        private DateTime _lastBackPress = DateTime.MinValue;

        public WelcomePage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            if (App.Current.Context.User.UserSites.Count > 0)
            {
                App.Current.Context.PickSite().FireAndForget();
                return true;
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // A press 30 s or more after the last one shows the hint, a press 0.5–30 s after
                // closes the app, and a press under 0.5 s after only resets the timestamp.
                if (DateTime.Now >= _lastBackPress.AddSeconds(30))
                    DependencyService.Get<IMessageService>()?.ShortAlert(QuadaRio.Resources.I18n.PressBackAgainToQuit);
                else if (DateTime.Now >= _lastBackPress.AddSeconds(0.5))
                    DependencyService.Get<ICloseApp>()?.Close();

                _lastBackPress = DateTime.Now;
            }

            // Returning true consumes every back press, so the system never pops this page.
            return true;
        }

        public void OnNavigatedFrom(NavigationParameters parameters) { }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
            // The picker opens only on fresh navigation, not when returning to this page.
            if (parameters.GetNavigationMode() == NavigationMode.New && App.Current.Context.User.UserSites.Count > 0)
            {
                App.Current.Context.PickSite().FireAndForget();
            }
        }
    }
}
