// Stand-in for Xamarin.Essentials' Android build: where this device keeps the app's files
// (QUADARIO_DATA_DIR, else a folder under the temp directory).
using System;
using System.IO;

namespace Xamarin.Essentials
{
    static class AppData
    {
        public static string Directory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("QUADARIO_DATA_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Path.GetTempPath(), "quadario-data");
                System.IO.Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
