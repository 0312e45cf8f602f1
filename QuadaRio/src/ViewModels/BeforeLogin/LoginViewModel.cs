/*
 * Signs in through Ctx.AttemptLogin with typed credentials, stored credentials or the
 * demonstration account, and opens the create-account and forgot-password pages. All four commands
 * share CommandSemaphore, so they are busy together while any one of them runs.
 */
using System.Threading.Tasks;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.BeforeLogin;

namespace QuadaRio.ViewModels.BeforeLogin
{
    [AssociatedView(typeof(LoginView))]
    public class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// The shared demonstration account.
        /// </summary>
        private const string DemoUserName = "DEMO_FOAB";

        private string _userName;
        private string _password;

        public LoginViewModel(Context ctx) : base(ctx)
        {
            Login = new AsyncCommand(() => Ctx.AttemptLogin(UserName, Password), semaphore: CommandSemaphore);
            // The same constant serves as both user name and password.
            DemoLogin = new AsyncCommand(() => Ctx.AttemptLogin(DemoUserName, DemoUserName), semaphore: CommandSemaphore);
            // Push<TVm> builds the view model through Activator with Ctx as its only argument, so
            // each pushed view model needs a constructor taking just a Context.
            ShowCreateAccount = new AsyncCommand(Push<CreateAccountViewModel>, semaphore: CommandSemaphore);
            ShowForgotPassword = new AsyncCommand(Push<ForgotPasswordViewModel>, semaphore: CommandSemaphore);
        }

        public string UserName
        {
            get => _userName;
            set
            {
                _userName = value;
                OnPropertyChanged();
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged();
            }
        }

        public AsyncCommand Login { get; }
        public AsyncCommand DemoLogin { get; }
        public AsyncCommand ShowCreateAccount { get; }
        public AsyncCommand ShowForgotPassword { get; }

        /// <summary>
        /// Fills in the stored user name and, when a password is stored too, signs in with it.
        /// </summary>
        public async Task TryStoredLoginAsync()
        {
            var (userName, password) = await QuadaRio.Utils.SecureStorage.GetStoredCredentials();
            // Set even when nothing is stored, which overwrites whatever was already in the field.
            UserName = userName;
            // A stored name without a password only pre-fills the field and leaves the user to
            // type the password.
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
            {
                Password = password;
                // Runs the Login command, which reads the UserName and Password set just above.
                await Login.ExecuteAsync();
            }
        }
    }
}
