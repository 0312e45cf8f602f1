/*
 * Sets a new password in a fixed order: check the form, compare the two entries, send, show an
 * alert, finish. The check, send and finish steps are virtual, so subclasses reuse this flow. The
 * check, comparison and send steps can end early and leave an error message on the page.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views;

namespace QuadaRio.ViewModels.BeforeLogin
{
    [AssociatedView(typeof(ResetPasswordView))]
    public class ResetPasswordViewModel : BaseViewModel
    {
        private string _errorMessage;

        /// <param name="token">The reset token from the e-mail link; null lets the user type it.</param>
        public ResetPasswordViewModel(Context ctx, string token) : base(ctx)
        {
            Token = token;
            // Computed once from the constructor argument; typing a token later does not change
            // it. For example, a null token shows the token field, while a token from a link hides
            // it.
            ShowToken = string.IsNullOrEmpty(token);
            Confirm = new AsyncCommand(DoConfirm, semaphore: CommandSemaphore);
        }

        public bool ShowToken { get; }

        public string Token { get; set; }
        public string NewPassword { get; set; }
        public string NewPassword2 { get; set; }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                _errorMessage = value;
                OnPropertyChanged();
                // HasErrorMessage is derived from ErrorMessage, so it needs its own notification
                // to refresh its bindings.
                OnPropertyChanged(nameof(HasErrorMessage));
            }
        }

        public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

        public AsyncCommand Confirm { get; }

        // What the form lacks, as the message shown, else null; ChangePasswordViewModel asks for
        // the current password instead of the token, sends it otherwise and signs out when done.
        protected virtual string Missing() =>
            string.IsNullOrWhiteSpace(Token) || string.IsNullOrEmpty(NewPassword) ? I18n.PasswordResetMissing : null;

        /// <summary>
        /// The token is trimmed; the new password is sent as typed.
        /// </summary>
        protected virtual Task Send() => Cloud.AnonymousInstance.ChangeForgottonPassword(Token.Trim(), NewPassword);

        protected virtual Task Done() => Ctx.PopToRoot();

        private async Task DoConfirm()
        {
            var missing = Missing();
            if (missing != null)
            {
                ErrorMessage = missing;
                return;
            }
            if (NewPassword != NewPassword2)
            {
                ErrorMessage = I18n.PasswordMismatch;
                return;
            }

            // Cleared before sending, so an old error does not stay on screen behind the success
            // alert.
            ErrorMessage = null;
            try
            {
                await Send();
            }
            catch (CloudException ex)
            {
                ErrorMessage = ex.Message;
                return;
            }

            // The alert is awaited, so Done runs only after the user dismisses it.
            await Application.Current.MainPage.DisplayAlert(I18n.PasswordChange, I18n.PasswordChanged, I18n.OK);
            await Done();
        }
    }
}
