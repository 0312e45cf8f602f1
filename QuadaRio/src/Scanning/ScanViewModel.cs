using System.Threading.Tasks;
using Xamarin.Essentials;
using ZXing.Mobile;
using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.Scanning
{
    /// <summary>
    /// Scanning the QR codes of devices for a site (site settings). Each time its page is opened
    /// the camera scans codes until the user stops; the codes are listed on the result page.
    /// The site settings own it, so the list stays between visits.
    /// </summary>
    public class ScanViewModel : ScanResultViewModel
    {
        public ScanViewModel(Context ctx, Site site) : base(ctx, site)
        {
            DisposeOnNavigation = false;
        }

        public override async Task AfterNavigationAsync()
        {
            await base.AfterNavigationAsync();
            if (await Permission.Camera.CheckAndRequestPermissionAsync() != PermissionStatus.Granted)
                return;

            var scanner = new MobileBarcodeScanner();
            // Scan gives null once the user leaves the camera.
            for (var result = await scanner.Scan(); result != null; result = await scanner.Scan())
            {
                await AddResult(result.Text);
            }
        }
    }
}
