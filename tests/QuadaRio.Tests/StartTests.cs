using System.Linq;
using Android.Host;
using Xunit;

namespace QuadaRio.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheLauncherOpensTheLoginScreenFirst()
        {
            App.SignedOut();
            Assert.StartsWith("Screen: LoginView", Phone.Lines.First(l => l.StartsWith("Screen:")));
        }
    }
}
