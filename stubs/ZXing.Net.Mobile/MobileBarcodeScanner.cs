// Stand-in for ZXing.Net.Mobile's MobileBarcodeScanner (the full-screen camera scanner). The camera is a
// device: here it "sees" the image files named in env QUADARIO_SCAN_IMAGES, separated by Path.PathSeparator
// (':' on Linux, ';' on Windows), one per Scan() in that order across all instances of the process. Each image
// is read through SkiaSharp and decoded with the real ZXing.Net; an image without a readable code is passed
// over, as a camera keeps looking. Once the images are used up (or none are set) Scan() gives null, as when
// the user leaves the camera. A later Scan() after the variable changed sees its new images.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanner
    {
        static readonly Queue<string> images = new Queue<string>();
        static string seen = "";

        public Task<Result> Scan() => Task.Run(() =>
        {
            while (true)
            {
                string path;
                lock (images)
                {
                    var value = Environment.GetEnvironmentVariable("QUADARIO_SCAN_IMAGES") ?? "";
                    if (images.Count == 0 && value != seen)
                    {
                        seen = value;
                        foreach (var file in value.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
                            images.Enqueue(file);
                    }
                    if (images.Count == 0)
                        return null;
                    path = images.Dequeue();
                }
                var result = Decode(path);
                if (result != null)
                    return result;
            }
        });

        static Result Decode(string path)
        {
            using (var decoded = SKBitmap.Decode(path))
            {
                if (decoded == null)
                    return null;
                using (var bitmap = decoded.Copy(SKColorType.Bgra8888))
                {
                    var source = new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height,
                        RGBLuminanceSource.BitmapFormat.BGRA32);
                    return new BarcodeReaderGeneric().Decode(source);
                }
            }
        }
    }
}
