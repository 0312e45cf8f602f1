using System;
using System.IO;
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
            App.Boot();
            // A start of its own, as after the app's data was cleared: a new, empty data folder.
            Environment.SetEnvironmentVariable("QUADARIO_DATA_DIR", Directory.CreateTempSubdirectory("quadario-test").FullName);
            int from = Phone.Lines.Count;
            Phone.Restart();
            App.WaitForPage<Views.BeforeLogin.LoginView>();
            var start = Phone.Lines.Skip(from).SkipWhile(l => l != "Process: ended");
            Assert.StartsWith("Screen: LoginView", start.First(l => l.StartsWith("Screen:")));
        }
    }
}
