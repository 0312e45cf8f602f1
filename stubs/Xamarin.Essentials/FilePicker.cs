// Stand-in for Xamarin.Essentials.FilePicker and its file types (Android build). The picker
// dialog's answer is the file named in QUADARIO_PICK_FILE; without it the user cancelled (null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FilePicker
    {
        public static Task<FileResult> PickAsync(PickOptions options = null)
        {
            var path = Environment.GetEnvironmentVariable("QUADARIO_PICK_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Task.FromResult<FileResult>(null);
            // The dialog only offers files of the types given for this platform, if any are.
            var types = options?.FileTypes?.Value;
            if (types != null && types.Any() && !types.Any(t => path.EndsWith(t, StringComparison.OrdinalIgnoreCase)))
                return Task.FromResult<FileResult>(null);
            return Task.FromResult(new FileResult(path));
        }
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }

        public FilePickerFileType FileTypes { get; set; }
    }

    public class FilePickerFileType
    {
        readonly IDictionary<DevicePlatform, IEnumerable<string>> fileTypes;

        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes) => this.fileTypes = fileTypes;

        // As on a phone, a file type with no entry for this platform can't be used.
        public IEnumerable<string> Value =>
            fileTypes.TryGetValue(DeviceInfo.Platform, out var types) ? types : throw new PlatformNotSupportedException("This platform does not support this file type.");
    }

    public class FileBase
    {
        public FileBase(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }

        public string FileName { get; set; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath)
        {
        }
    }
}
