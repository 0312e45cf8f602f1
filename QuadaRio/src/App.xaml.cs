/*
 * Sets up the application: it registers a component license, keeps the generated resource class's
 * culture in step with the localization manager, loads XAML, and picks the saved or system theme.
 * It then creates the shared Context, which serves as binding context and is initialised without
 * awaiting. Switching AppTheme swaps the merged theme dictionary and stores the choice outside
 * WPF. TranslateCode resolves resource keys and follows redirects. Resuming re-logs a user whose
 * last cloud request is over a minute old, and a password-reset app link pushes the reset screen.
 */
using Syncfusion.Licensing;
using System;
using QuadaRio.ViewModels.BeforeLogin;
using QuadaRio.ViewModels.Base;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using QuadaRio.Utils.Extensions;
using QuadaRio.Utils;
using Xamarin.Essentials;

namespace QuadaRio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public enum Theme
        {
            Light,
            Dark
        }

        /// <summary>
        /// Starts as Light, so setting Light at startup returns early and leaves themeDictionary
        /// untouched.
        /// </summary>
        private Theme _theme = Theme.Light;

        public static App Current => Xamarin.Forms.Application.Current as App;

		public Context Context { get; }

        public static string VersionString => AppInfo.Name + " v" + AppInfo.VersionString;

        #region externalLinks

        public static int? GoToSite { get; set; }
        public static string GoToAddress { get; set; }

        #endregion

        public Theme AppTheme
        {
            get => _theme;
            set
            {
                if (_theme == value)
                    return;

                _theme = value;

                // Clearing first keeps exactly one theme dictionary merged after each switch.
                themeDictionary.MergedDictionaries.Clear();

                if (_theme == Theme.Dark)
                {
                    themeDictionary.Add(new Themes.DarkTheme());
                    UserAppTheme = OSAppTheme.Dark;
                    // Preferences is skipped on WPF, matching the constructor, which never reads
                    // the stored value there.
                    if (Device.RuntimePlatform != Device.WPF)
                        Preferences.Set("theme", "dark");
                }
                else if (_theme == Theme.Light)
                {
                    themeDictionary.Add(new Themes.LightTheme());
                    UserAppTheme = OSAppTheme.Light;
                    if (Device.RuntimePlatform != Device.WPF)
                        Preferences.Set("theme", "light");
                }
            }
        }

        public static string TranslateCode(string code, string @default = null)
        {
            // Resource names can't contain ':', so "menu:open" is looked up as "menu_open"; a
            // missing entry yields @default.
            string translation = QuadaRio.Resources.I18n.ResourceManager.GetString(code.Replace(':', '_'), LocalizationResourceManager.Current.CurrentCulture) ?? @default;
            // A value such as "<<<other:key" redirects to the translation of "other:key"; @default
            // isn't passed on, so an unresolved redirect returns null.
            if (translation != null && translation.StartsWith("<<<"))
                return TranslateCode(translation.Substring(3));
            return translation;
        }

        public App()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

            // Hooked before Init so the I18n class's Culture follows every culture change the
            // manager reports.
            LocalizationResourceManager.Current.PropertyChanged += (_, _) =>
            {
                QuadaRio.Resources.I18n.Culture = LocalizationResourceManager.Current.CurrentCulture;
            };
            LocalizationResourceManager.Current.Init(QuadaRio.Resources.I18n.ResourceManager);

            InitializeComponent();

            // After the resources: the language change also reaches the view models of an earlier
            // App in this process, whose templates look up this App's resources.
            Languages.LoadLanguage();

            // A stored "light" wins over a dark OS setting; with nothing stored (always on WPF), a
            // dark OS theme selects Dark.
            string pref = Device.RuntimePlatform == Device.WPF ? null : Preferences.Get("theme", null);
            if (pref == "dark" || pref == null && RequestedTheme == OSAppTheme.Dark)
            {
                AppTheme = Theme.Dark;
            }

            // Add main DataContext
            BindingContext = Context = new Context();

            // The constructor returns before Init completes.
            Context.Init().FireAndForget();
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            if (Context.User != null && Context.User.Cloud.LastRequest < DateTime.Now.AddMinutes(-1))
                Context.User.RedoLogin().FireAndForget();
        }

        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            base.OnAppLinkRequestReceived(uri);
            // Only host "password" with path "/reset" is handled; its "token" query value goes to
            // the reset view model, and every other link is ignored.
            switch (uri.Host)
            {
                case "password":
                    if ("/reset".Equals(uri.AbsolutePath))
                    {
                        string token = System.Web.HttpUtility.ParseQueryString(uri.Query)["token"];
                        App.Current.Context.Push(new ResetPasswordViewModel(App.Current.Context, token), false).FireAndForget();
                    }
                    break;
            }
        }
    }
}
