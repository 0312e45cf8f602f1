/*
 * Requests a password-reset e-mail for the typed address and then opens the reset page with no
 * token, so the user types the token there. HaveCode skips the request for users who already hold
 * a token.
 */
using System.Threading.Tasks;
using QuadaRio.API;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views;

namespace QuadaRio.ViewModels.BeforeLogin
{
    [AssociatedView(typeof(ForgotPasswordView))]
    public class ForgotPasswordViewModel : BaseViewModel
    {
        private string _email;

        public ForgotPasswordViewModel(Context ctx) : base(ctx)
        {
            SendRequest = new AsyncCommand(DoSendRequest, () => !string.IsNullOrWhiteSpace(Email), CommandSemaphore);
            HaveCode = new AsyncCommand(ShowReset, semaphore: CommandSemaphore);
        }

        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                OnPropertyChanged();
                // Re-evaluates SendRequest's condition on every edit; without this the button
                // would keep the state it had when the page opened.
                SendRequest.ChangeCanExecute();
            }
        }

        public AsyncCommand SendRequest { get; }
        public AsyncCommand HaveCode { get; }

        /// <summary>
        /// The cloud e-mails a reset token; the token is then typed in on the reset page.
        /// </summary>
        private async Task DoSendRequest()
        {
            // If this request throws, ShowReset is not reached and the user stays on this page.
            await Cloud.AnonymousInstance.RequestPasswordEmail(Email.Trim());
            await ShowReset();
        }

        private Task ShowReset()
        {
            return Ctx.Push(new ResetPasswordViewModel(Ctx, null));
        }
    }
}
