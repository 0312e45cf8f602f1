/*
 * Checks the sign-up form one field at a time and moves focus to the first field that fails. Once
 * the form passes, it asks the anonymous cloud instance to create the account. The returned
 * message is shown, and a success hides the form. The command shares CommandSemaphore, so it is
 * busy together with the view model's other commands.
 */
using System.Threading.Tasks;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views;

namespace QuadaRio.ViewModels.BeforeLogin
{
    [AssociatedView(typeof(CreateAccountView))]
    public class CreateAccountViewModel : BaseViewModel
    {
        private bool _showForm = true;
        private string _message;
        private string _focusOn;

        public CreateAccountViewModel(Context ctx) : base(ctx)
        {
            CreateAccount = new AsyncCommand(DoCreateAccount, semaphore: CommandSemaphore);
        }

        public string Username { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Password { get; set; }
        public string PasswordVerification { get; set; }

        /// <summary>
        /// False once the account has been created; then only Message is shown.
        /// </summary>
        public bool ShowForm
        {
            get => _showForm;
            private set
            {
                _showForm = value;
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get => _message;
            private set
            {
                _message = value;
                OnPropertyChanged();
                // HasMessage is computed from Message, so bindings to it learn of a change only
                // through this extra notification.
                OnPropertyChanged(nameof(HasMessage));
            }
        }

        public bool HasMessage => !string.IsNullOrEmpty(Message);

        /// <summary>
        /// The x:Name of the entry the view focuses.
        /// </summary>
        public string FocusOn
        {
            get => _focusOn;
            private set
            {
                _focusOn = value;
                OnPropertyChanged();
            }
        }

        public AsyncCommand CreateAccount { get; }

        private async Task DoCreateAccount()
        {
            // Cleared on each attempt, so a focus request left by an earlier failed check does not
            // stay once the form passes.
            FocusOn = null;
            // Only the first failing check is reported. The user name must have non-whitespace
            // text, while the password only has to be non-empty, so a password of spaces passes.
            if (string.IsNullOrWhiteSpace(Username))
            {
                FocusOn = "username";
                return;
            }
            if (string.IsNullOrEmpty(Password))
            {
                FocusOn = "password";
                return;
            }
            if (Password != PasswordVerification)
            {
                // Only the mismatch check sets Message; the first two checks only move focus and
                // leave any earlier message in place.
                Message = I18n.PasswordMismatch;
                FocusOn = "password2";
                return;
            }

            // The user name is trimmed. Email and Phone are trimmed when present and passed as
            // null otherwise. The password is sent exactly as typed.
            var (message, success) = await Cloud.AnonymousInstance.CreateAccount(Username.Trim(), Email?.Trim(), Phone?.Trim(), Password);
            Message = message;
            // On success the form is hidden and only the message remains; on failure the form
            // stays for another try, with the message shown above it.
            ShowForm = !success;
        }
    }
}
