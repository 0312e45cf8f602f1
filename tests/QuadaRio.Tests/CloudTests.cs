using System.Linq;
using QuadaRio.API;
using Xunit;

namespace QuadaRio.Tests
{
    // The cloud stand-in answers the app's own Cloud class, through the model of the signed-in app.
    public class CloudTests
    {
        [Fact]
        public void LogsInListsSitesAndAddressesAndSeesACommandsEffect()
        {
            App.SignIn("anna", "anna1234");
            var user = Android.Host.Phone.Invoke(() => QuadaRio.App.Current.Context.User);
            Assert.Contains("Storgatan 12", Android.Host.Phone.Invoke(() => user.UserSites.Select(s => s.Name).ToList()));
            var site = Android.Host.Phone.Invoke(() => user.UserSites.Single(s => s.Name == "Storgatan 12"));
            var status = App.Run(async () =>
            {
                while (site.UpdateAddresses.IsExecuting)
                    await System.Threading.Tasks.Task.Delay(20);
                await site.UpdateAddresses.ExecuteAsync();
                var area = site.Addresses.Single(a => a.ID == "X2.VIRTUAL.AREA.1.1");
                string before = area.AreaStatus;
                await user.Cloud.ControlAddress(site.ID, area.ID, before == "area:disabled" ? "enable_area" : "disable_area");
                await area.Update.ExecuteAsync();
                string after = area.AreaStatus;
                await user.Cloud.ControlAddress(site.ID, area.ID, before == "area:disabled" ? "disable_area" : "enable_area");
                return (before, after);
            });
            Assert.NotEqual(status.before, status.after);
            Assert.Contains(status.after, new[] { "area:enabled", "area:disabled" });
        }

        [Fact]
        public void AWrongPasswordIsRefusedAsLoginFailed()
        {
            App.SignedOut();
            var error = Assert.Throws<CloudException>(() => App.Run(() => Model.User.Login("anna", "nope")));
            Assert.Equal(ErrorCodes.login_failed, error.Code);
        }
    }
}
