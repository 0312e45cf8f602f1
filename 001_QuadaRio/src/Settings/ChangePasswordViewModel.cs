using System.Threading.Tasks;
using Xamarin.Forms;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Settings.User;

namespace QuadaRio.Settings
{
    /// <summary>
    /// Changes the signed-in user's password. The change ends the session, so the user is signed
    /// out afterwards and signs in again with the new password.
    /// </summary>
    [AssociatedView(typeof(ChangePasswordPage))]
    public class ChangePasswordViewModel : BaseViewModel
    {
        private string _errorMessage;

        public ChangePasswordViewModel(Context ctx) : base(ctx)
        {
            Confirm = new AsyncCommand(DoConfirm, semaphore: CommandSemaphore);
        }

        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        public string NewPassword2 { get; set; }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                _errorMessage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasErrorMessage));
            }
        }

        public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

        public AsyncCommand Confirm { get; }

        private async Task DoConfirm()
        {
            if (string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrEmpty(NewPassword))
            {
                ErrorMessage = I18n.PasswordMissing;
                return;
            }
            if (NewPassword != NewPassword2)
            {
                ErrorMessage = I18n.PasswordMismatch;
                return;
            }

            ErrorMessage = null;
            try
            {
                await Ctx.User.ChangePassword(CurrentPassword, NewPassword);
            }
            catch (CloudException ex)
            {
                ErrorMessage = ex.Message;
                return;
            }

            await Application.Current.MainPage.DisplayAlert(I18n.PasswordChange, I18n.PasswordChanged, I18n.OK);
            await Ctx.ExplicitLogout();
        }
    }
}
