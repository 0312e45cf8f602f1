/*
 * These tests cover sign-in, sign-out, account creation, password reset and session renewal
 * against the in-process cloud in App.Store. App state is read through Phone.Invoke so it is read
 * on the UI thread. AddUser gives a test its own cloud user, so password changes and ended
 * sessions leave the shared accounts alone. MailedCode takes the reset code from the cloud's
 * outbox. Stored reads SecureStorage to check what the app keeps between starts.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Host;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels;
using QuadaRio.ViewModels.BeforeLogin;
using QuadaRio.Views;
using QuadaRio.Views.BeforeLogin;
using QuadaRio.Views.Main;
using Xamarin.Forms;
using Xunit;

namespace QuadaRio.Tests
{
    public class SignInTests
    {
        [Fact]
        public void LogInShowsTheUsersSites()
        {
            var main = App.SignIn("anna", "anna1234");
            var vm = Phone.Invoke(() => (MainViewModel)main.BindingContext);
            // The sites load after the main page appears, so the wait adds owned and guest sites
            // until there are two in all.
            App.WaitFor(() => vm.OwnedSites.Count + vm.GuestSites.Count == 2, "anna's two sites");
            // The names are sorted, so the check holds however the two sites are split between
            // owned and guest.
            Assert.Equal(new[] { "Storgatan 12", "Summer house" }, Phone.Invoke(() => vm.OwnedSites.Concat(vm.GuestSites).Select(s => s.Site.Name).OrderBy(n => n).ToList()));
        }

        [Fact]
        public void AWrongPasswordStaysOnTheLoginScreenWithTheError()
        {
            App.SignedOut();
            App.Type("UserName", "anna");
            App.Type("Password", "wrong");
            App.Tap("Login");
            // A failed login shows up as HasException on the app context, not as a new page.
            App.WaitFor(() => QuadaRio.App.Current.Context.HasException, "the login error");
            Assert.NotNull(App.Shown<Views.BeforeLogin.LoginView>());
            Assert.Null(Phone.Invoke(() => QuadaRio.App.Current.Context.User));
        }

        /// <summary>
        /// A property, so each use reads the app's current Context again on the UI thread rather
        /// than a value kept from earlier.
        /// </summary>
        static ViewModels.Base.Context Ctx => Phone.Invoke(() => QuadaRio.App.Current.Context);

        static T Vm<T>(Page page) => Phone.Invoke(() => (T)page.BindingContext);

        /// <summary>
        /// Null when nobody is signed in, thanks to the null-conditional on User.
        /// </summary>
        static string SignedInAs => Phone.Invoke(() => QuadaRio.App.Current.Context.User?.UserName);

        /// <summary>
        /// Blocks on .Result until SecureStorage answers; GetAsync yields null when the key is
        /// absent.
        /// </summary>
        static string Stored(string key) => Xamarin.Essentials.SecureStorage.GetAsync(key).Result;

        // A cloud user of the test's own, for tests that change a password or end sessions.
        static void AddUser(string name, string password)
        {
            lock (App.Store.Sync)
            {
                // Removing first means a rerun leaves exactly one user with this name and this
                // password.
                App.Store.Users.RemoveAll(u => u.Name == name);
                App.Store.Users.Add(new CloudServer.State.User { Name = name, Password = password, Email = name + "@example.com", CustomerId = 3, Rights = { "USER" } });
            }
        }

        // The reset code in the last mail the cloud sent to the address.
        static string MailedCode(string email)
        {
            lock (App.Store.Sync)
                return App.Store.Mails.Last(m => m.To == email).Body.Split(' ').Last();
        }

        // The user opens the menu, taps its sign-out row and confirms.
        static void SignOutFromTheMenu()
        {
            // Opens the flyout so that its sign-out row can be found and tapped.
            Phone.Invoke(() => ((FlyoutPage)Screen.Application.MainPage).IsPresented = true);
            App.TapText(I18n.SignOut);
            // The confirm dialog's title and its confirm button both use the SignOut text.
            App.WaitForDialog(I18n.SignOut).Answer(I18n.SignOut);
            App.WaitForPage<LoginView>();
        }

        [Fact]
        public void ANewStartSignsInWithTheStoredLoginUntilTheUserSignsOut()
        {
            App.SignIn("anna", "anna1234");
            // After a restart the stored login signs the user in again without any typing.
            Phone.Restart();
            App.WaitForPage<MainView>();
            Assert.Equal("anna", SignedInAs);

            SignOutFromTheMenu();
            // Signing out keeps the user name in SecureStorage but deletes the password, so the
            // next start cannot sign in by itself.
            Assert.Equal("anna", Stored("login-username"));
            Assert.Null(Stored("login-password"));

            Phone.Restart();
            var vm = Vm<LoginViewModel>(App.WaitForPage<LoginView>());
            App.WaitFor(() => vm.UserName == "anna", "the kept user name");
            // The login command must not be running, which shows the restart did not try to sign
            // in.
            Assert.False(Phone.Invoke(() => vm.CommandSemaphore.IsBusy));
            Assert.Null(SignedInAs);
        }

        [Fact]
        public void SigningOutWhileASiteLoadsEndsItsLoadingWithoutAnError()
        {
            App.SignIn("anna", "anna1234");
            App.WaitFor(() => Ctx.ActiveSite != null, "the picked site");
            var site = Phone.Invoke(() => Ctx.User.UserSites.First(s => s != Ctx.ActiveSite));
            // The user signs out the moment the other site, just picked, asks for its addresses.
            Phone.Invoke(() => site.UpdateAddresses.PropertyChanged += (_, _) =>
            {
                // PropertyChanged fires for every property, so this acts only while the addresses
                // are loading and a user is still signed in; after logout User is null and the
                // handler does nothing.
                if (site.UpdateAddresses.IsExecuting && Ctx.User != null)
                    Device.BeginInvokeOnMainThread(() => Ctx.ExplicitLogout().FireAndForget());
            });
            // Every error the app shows from here on, however briefly.
            var shown = new System.Collections.Generic.List<string>();
            var ctx = Ctx;
            void Shown(object _, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // Every non-null Exception is recorded when it is set, so the list still catches
                // an error that is cleared a moment later.
                if (e.PropertyName == nameof(ctx.Exception) && ctx.Exception != null)
                    shown.Add(ctx.Exception.Message);
            }
            Phone.Invoke(() => ctx.PropertyChanged += Shown);
            // Switching site starts that site's UpdateAddresses, which in turn triggers the logout
            // hooked up above.
            App.Run(() => Ctx.ChangeSite(site));
            App.WaitForPage<LoginView>();
            // The check waits for the site's semaphore to be free, so an error raised at the very
            // end of the load is not missed.
            App.WaitFor(() => site.UpdateSemaphore.IsFree, "the site's loading to end");
            // Unsubscribed before asserting, so that later tests do not add to this list.
            Phone.Invoke(() => ctx.PropertyChanged -= Shown);
            Assert.Empty(shown);
        }

        [Fact]
        public void TheDemoButtonSignsInTheDemoAccountWhoseNameIsNotKept()
        {
            App.SignedOut();
            App.Tap("DemoLogin");
            var vm = Vm<MainViewModel>(App.WaitForPage<MainView>());
            Assert.Equal("DEMO_FOAB", SignedInAs);
            App.WaitFor(() => vm.OwnedSites.Concat(vm.GuestSites).Any(s => s.Site.Name == "Service office"), "the demo site");

            SignOutFromTheMenu();
            // Unlike a normal account, the demo login leaves no user name stored after sign-out.
            Assert.Null(Stored("login-username"));
        }

        [Fact]
        public void CreateAccountSendsTheFormAndShowsTheCloudsAnswer()
        {
            App.SignedOut();
            App.Tap("ShowCreateAccount");
            var vm = Vm<CreateAccountViewModel>(App.WaitForPage<CreateAccountView>());
            App.Type("Username", "anna");
            App.Type("Email", "newbie@example.com");
            App.Type("Phone", "+46705550101");
            App.Type("Password", "secret12");
            // A verification that differs on purpose; the mismatch message is expected next.
            App.Type("PasswordVerification", "secret13");
            App.Tap("CreateAccount");
            App.WaitFor(() => vm.Message == I18n.PasswordMismatch, "the mismatch message");

            App.Type("PasswordVerification", "secret12");
            App.Tap("CreateAccount");
            // The matching passwords reach the cloud, which refuses the taken user name "anna" and
            // leaves the form shown with its message.
            App.WaitFor(() => vm.Message != I18n.PasswordMismatch && !vm.CreateAccount.IsExecuting, "the cloud's answer");
            Assert.True(Phone.Invoke(() => vm.ShowForm));
            Assert.Equal("That user name is taken.", Phone.Invoke(() => vm.Message));

            App.Type("Username", "newbie");
            App.Tap("CreateAccount");
            App.WaitFor(() => !vm.ShowForm, "the account");
            // The phone number typed into the form ends up as the new cloud user's Sms field.
            lock (App.Store.Sync)
                Assert.Equal("+46705550101", App.Store.FindUser("newbie").Sms);
            Phone.Back();
            App.SignIn("newbie", "secret12");
        }

        [Fact]
        public void AForgottenPasswordIsResetWithTheMailedCodeAndTheNewOneSignsIn()
        {
            AddUser("forgetful", "forgetful1");
            App.SignedOut();
            App.Tap("ShowForgotPassword");
            App.WaitForPage<ForgotPasswordView>();
            App.Type("Email", "forgetful@example.com");
            App.Tap("SendRequest");
            var vm = Vm<ResetPasswordViewModel>(App.WaitForPage<ResetPasswordView>());
            Assert.True(vm.ShowToken);
            App.Type("Token", "WRONG123");
            App.Type("NewPassword", "remember1");
            App.Type("NewPassword2", "remember1");
            App.Tap("Confirm");
            // A wrong code sets the error message and leaves the reset screen open.
            App.WaitFor(() => vm.HasErrorMessage, "the refused code");

            App.Type("Token", MailedCode("forgetful@example.com"));
            App.Tap("Confirm");
            App.WaitForDialog(I18n.PasswordChange).Answer(I18n.OK);
            App.WaitForPage<LoginView>();
            App.SignIn("forgetful", "remember1");
        }

        [Fact]
        public void TheResetLinkOpensTheResetScreenWithItsToken()
        {
            AddUser("linked", "linked123");
            App.SignedOut();
            lock (App.Store.Sync)
                App.Store.ForgotPassword("linked@example.com");
            var token = MailedCode("linked@example.com");
            // The token arrives in the deep link's query string instead of being typed.
            Phone.Launch(new Intent(Intent.ActionView, Android.Net.Uri.Parse("x2wireless://password/reset?token=" + token)));
            var vm = Vm<ResetPasswordViewModel>(App.WaitForPage<ResetPasswordView>());
            Assert.Equal(token, vm.Token);
            // The token field is hidden because the link already supplied the token.
            Assert.False(vm.ShowToken);

            App.Type("NewPassword", "linked456");
            App.Type("NewPassword2", "linked457");
            App.Tap("Confirm");
            App.WaitFor(() => vm.ErrorMessage == I18n.PasswordMismatch, "the mismatch message");
            App.Type("NewPassword2", "linked456");
            App.Tap("Confirm");
            App.WaitForDialog(I18n.PasswordChange).Answer(I18n.OK);
            App.SignIn("linked", "linked456");
        }

        [Fact]
        public void AnIdleOrExpiredSessionLogsInAgainAndAPasswordChangedElsewhereSignsOut()
        {
            AddUser("sleepy", "sleepy123");
            App.SignIn("sleepy", "sleepy123");
            // Counts only this user's sessions in the store, read under the lock.
            int Sessions() { lock (App.Store.Sync) return App.Store.Sessions.Values.Count(s => s.User == "sleepy"); }
            var user = Phone.Invoke(() => Ctx.User);
            Assert.Equal(1, Sessions());

            // A minute without requests, then the user comes back to the app.
            typeof(Cloud).GetProperty(nameof(Cloud.LastRequest)).SetValue(user.Cloud, DateTime.Now.AddMinutes(-2));
            Phone.Home();
            Phone.Launch();
            // Resuming after idle logs in again, which adds a second session in the cloud.
            App.WaitFor(() => Sessions() == 2, "the login on resume");

            // The cloud ended the session: the request logs in again and is sent again.
            lock (App.Store.Sync)
                App.Store.EndSessions("sleepy");
            // With every session ended, this request must log in again and retry. That leaves one
            // new session, no error shown and the same user signed in.
            App.Run(() => user.UpdateUserSites.ExecuteAsync());
            Assert.Equal(1, Sessions());
            Assert.Null(Phone.Invoke(() => Ctx.Exception));
            Assert.Equal("sleepy", SignedInAs);

            // The password was changed elsewhere: logging in again fails and the app signs out.
            lock (App.Store.Sync)
            {
                // The password is changed in the cloud, so the app's stored password no longer
                // works; the relogin fails and the app returns to the login screen.
                App.Store.FindUser("sleepy").Password = "changed123";
                App.Store.EndSessions("sleepy");
            }
            App.Run(() => user.UpdateUserSites.ExecuteAsync());
            App.WaitForPage<LoginView>();
            Assert.Null(SignedInAs);
        }
    }
}
