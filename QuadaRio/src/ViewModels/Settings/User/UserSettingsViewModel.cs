/*
 * Backs the user settings screen, where each command gets the chosen or typed text as its
 * parameter, checks it, and passes it to the user model or the app state. Email and SMS values are
 * matched against patterns before the model is called, and a failed check shows an alert and
 * stops. Theme and language are applied locally and then raise property changes so bound labels
 * refresh, and the language is also sent to the cloud as a culture name. Account deletion asks for
 * a password, calls the model, and logs out only when the server reports success.
 */
using System;
using QuadaRio.Model;
using Xamarin.Essentials;
using Xamarin.CommunityToolkit.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuadaRio.Resources;
using QuadaRio.Settings;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Settings;
using QuadaRio.Views.Settings.User;

namespace QuadaRio.ViewModels.Settings.User
{
    [AssociatedView(typeof(UserSettingsView))]
    public class UserSettingsViewModel : BaseViewModel<Model.User>
    {
        public Model.User User => Model;

        public App.Theme Theme => App.Current.AppTheme;

        /// <summary>
        /// Each theme name is shown through its Theme_ translation, falling back to the raw enum
        /// name.
        /// </summary>
        public IEnumerable<string> ThemeOptions => Enum.GetNames(typeof(App.Theme)).Select(name =>
            App.TranslateCode("Theme_" + name, name));

        public string CurrentLanguage => Languages.GetLanguageName();

        public static IEnumerable<string> LanguageOptions => Languages.Names;

        public AsyncCommand ChangeEmail { get; }
        public AsyncCommand ChangeSms { get; }
        public AsyncCommand ChangePassword { get; }
        public AsyncCommand ChangeTheme { get; }
        public AsyncCommand ChangeLanguage { get; }
        public AsyncCommand DeleteAccount { get; }

        /// <summary>
        /// The lambda is evaluated when the string is read, so it always shows the current theme,
        /// and DoSetTheme raises its change after setting the theme.
        /// </summary>
        public LocalizedString ThemeText { get; } = new LocalizedString(
            () => App.TranslateCode($"Theme_{App.Current.AppTheme}",
                App.Current.AppTheme.ToString()));

        public UserSettingsViewModel(Context ctx) : base(ctx, ctx.User)
        {
            // This view model stays alive across navigation.
            DisposeOnNavigation = false;

            ChangePassword = new AsyncCommand(Push<ChangePasswordViewModel>);
            // The parameter is cast to string, so bindings must pass the entered or selected text.
            ChangeEmail = new AsyncCommand(o => DoSetEmail((string) o));
            ChangeSms = new AsyncCommand(o => DoSetSMS((string) o));
            ChangeTheme = new AsyncCommand(o => DoSetTheme((string) o));
            ChangeLanguage = new AsyncCommand(o => DoSetLanguage((string) o));
            DeleteAccount = new AsyncCommand(DoDeleteAccount);
        }

        private async System.Threading.Tasks.Task DoSetEmail(string value)
        {
            if (!Regex.IsMatch(value, "^([^@ ]+)@([^@ ]+[.][^@ ]+)$"))
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(I18n.EmailAddress, I18n.InvalidEmail,
                    I18n.Cancel);
                return;
            }

            try
            {
                await User.ChangeEmail(value);
            }
            catch (Exception e)
            {
                // Only an exception whose message is exactly "EMAIL_DUPLICATE" gets the
                // already-used text; every other failure is shown as an invalid address.
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(I18n.EmailAddress,
                    e.Message == "EMAIL_DUPLICATE" ? I18n.EmailAlreadyUsed : I18n.InvalidEmail, I18n.Cancel);
            }
        }

        private async System.Threading.Tasks.Task DoSetSMS(string value)
        {
            // An empty or blank value skips the check and is sent so the number can be cleared;
            // otherwise an optional + and 5 to 20 digits are needed.
            if (value.Trim().Length > 0 && !Regex.IsMatch(value, "^[+]?\\d{5,20}$"))
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(I18n.SMS, I18n.InvalidSMS, I18n.Cancel);
                return;
            }

            await User.ChangeSMS(value);
        }

        private System.Threading.Tasks.Task DoSetTheme(string optionText)
        {
            // Themes are matched on their translated label; if none matches, FirstOrDefault gives
            // the enum's default value.
            var newTheme = Enum.GetValues(typeof(App.Theme)).Cast<App.Theme>().FirstOrDefault(value =>
                App.TranslateCode($"Theme_{value}", value.ToString()) == optionText);
            // The option text must equal the label as it is translated now, which is why
            // DoSetLanguage re-raises ThemeOptions.
            App.Current.AppTheme = newTheme;
            OnPropertyChanged(nameof(ThemeText));
            // All the work is synchronous, so a completed task is returned to fit the AsyncCommand
            // signature.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private async System.Threading.Tasks.Task DoSetLanguage(string lang)
        {
            // ThemeOptions is re-raised because its labels depend on the language.
            Languages.SetLanguage(lang);
            OnPropertyChanged(nameof(CurrentLanguage));
            OnPropertyChanged(nameof(ThemeOptions));

            // The locale is read after SetLanguage runs, so the culture name in effect at that
            // point is what gets sent.
            await User.Cloud.ChangeUserInfo(
                locale: LocalizationResourceManager.Current.CurrentCulture.Name
            );
        }
        
        private async System.Threading.Tasks.Task DoDeleteAccount()
        {
            var passwordDialog = new PasswordDialog()
            {
                Title = I18n.AccountDelete,
                OkButtonText = I18n.Delete,
                PasswordPrompt = I18n.AccountDeletePrompt
            };
            var password = await passwordDialog.ShowDialogAsync<string>();
            // A null password means the dialog was cancelled.
            if (password != null)
            {
                // The model returns a success flag together with an error code, and that code is
                // used only when the deletion fails.
                var (success, errorCode) = await User.DeleteAccount(password);
                if (success)
                {
                    // The success alert is awaited before logging out, so the user sees it while
                    // still on this page.
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(I18n.AccountDelete,
                        I18n.AccountDeleteSuccess,
                        I18n.OK);

                    // Logs out locally after the server confirms the deletion.
                    User.Logout();
                    await Ctx.ExplicitLogout(false);
                }
                else
                {
                    // The "no_match" error code gets its own message; any other failure a generic
                    // one.
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(I18n.AccountDelete, errorCode == "no_match" ? I18n.AccountDeleteNoMatch : I18n.AccountDeleteFail,
                        I18n.OK);
                }
            }
        }
    }
}
