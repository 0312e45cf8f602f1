/*
 * A modal dialog with a wrapping prompt over a password entry, whose result is the typed text; the
 * entry is cleared each time the dialog is shown.
 */
using Xamarin.Forms;
using QuadaRio.Controls;
using QuadaRio.Resources;

namespace QuadaRio.Views.Settings.User
{
    /// <summary>
    /// Asks for the user's password; ShowDialogAsync&lt;string&gt; gives it, or null on cancel.
    /// </summary>
    public class PasswordDialog : ModalDialog
    {
        private readonly Label _prompt;
        private readonly Entry _password;

        public PasswordDialog()
        {
            _prompt = new Label { LineBreakMode = LineBreakMode.WordWrap };
            _password = new Entry { IsPassword = true, Placeholder = I18n.Password };
            // Pressing return sets Result through OnOk before calling Ok.
            _password.Completed += (sender, e) =>
            {
                OnOk();
                Ok();
            };
            Content = new StackLayout { Children = { _prompt, _password } };
        }

        public string PasswordPrompt
        {
            get => _prompt.Text;
            set => _prompt.Text = value;
        }

        protected override void OnShowing()
        {
            _password.Text = null;
        }

        protected override void OnOk()
        {
            // An empty or untouched entry gives "" rather than null.
            Result = _password.Text ?? "";
        }
    }
}
