using System.Linq;
using Android.Host;
using QuadaRio.ViewModels;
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
            App.WaitFor(() => vm.OwnedSites.Count + vm.GuestSites.Count == 2, "anna's two sites");
            Assert.Equal(new[] { "Storgatan 12", "Summer house" }, Phone.Invoke(() => vm.OwnedSites.Concat(vm.GuestSites).Select(s => s.Site.Name).OrderBy(n => n).ToList()));
        }

        [Fact]
        public void AWrongPasswordStaysOnTheLoginScreenWithTheError()
        {
            App.SignedOut();
            App.Type("UserName", "anna");
            App.Type("Password", "wrong");
            App.Tap("Login");
            App.WaitFor(() => QuadaRio.App.Current.Context.HasException, "the login error");
            Assert.NotNull(App.Shown<Views.BeforeLogin.LoginView>());
            Assert.Null(Phone.Invoke(() => QuadaRio.App.Current.Context.User));
        }
    }
}
