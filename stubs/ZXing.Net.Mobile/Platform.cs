// Stand-in for ZXing.Net.Mobile's Android Forms start-up call of the head. No scanner view is used,
// so there is no camera renderer to register (the scanner is MobileBarcodeScanner.cs).
namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}
