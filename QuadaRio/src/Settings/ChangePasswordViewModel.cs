using System.Threading.Tasks;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.ViewModels.BeforeLogin;
using QuadaRio.Views.Settings.User;

namespace QuadaRio.Settings
{
    /// <summary>
    /// Changes the signed-in user's password. The change ends the session, so the user is signed
    /// out afterwards and signs in again with the new password.
    /// </summary>
    [AssociatedView(typeof(ChangePasswordPage))]
    public class ChangePasswordViewModel : ResetPasswordViewModel
    {
        public ChangePasswordViewModel(Context ctx) : base(ctx, null)
        {
        }

        public string CurrentPassword { get; set; }

        protected override string Missing() =>
            string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrEmpty(NewPassword) ? I18n.PasswordMissing : null;

        protected override Task Send() => Ctx.User.ChangePassword(CurrentPassword, NewPassword);

        protected override Task Done() => Ctx.ExplicitLogout();
    }
}
