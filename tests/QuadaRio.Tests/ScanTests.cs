/*
 * These tests drive the app's QR scanning from a site's settings. Qr renders each code as a PNG in
 * a shared temp folder. Scan passes the image paths to the app through an environment variable,
 * taps the settings row and waits for the result list. The tests then check the ScanViewModel and
 * the cloud store behind App.Store. OpenSiteSettings has to run before Scan, because it signs in
 * and opens the page that holds the scan row. Tests that change the store restore it in finally
 * blocks so later tests see the seeded data.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Android.Host;
using QuadaRio.Controls;
using QuadaRio.Scanning;
using QuadaRio.ViewModels.Settings;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;
using ZXing;
using ZXing.Common;

namespace QuadaRio.Tests
{
    // The cloud knows three devices on no site (stock in seed.json); anna scans them for her Summer house (site 2).
    public class ScanTests
    {
        /// <summary>
        /// The scanned payloads; the assertions expect each known code to be listed under the
        /// address ID "X2.LORA." followed by the code.
        /// </summary>
        const string Motion = "70B3D5E75E00F001", Smoke = "70B3D5E75E00F002", Water = "70B3D5E75E00F003";
        /// <summary>
        /// Created once, when the class is first used; every PNG from Qr goes here and nothing in
        /// these tests deletes them.
        /// </summary>
        static readonly string Dir = Directory.CreateTempSubdirectory("quadario-scan").FullName;

        // A photo of a QR code holding the text.
        static string Qr(string text)
        {
            // ZXing renders the text as a 240x240 QR code and returns raw pixel bytes rather than
            // an image file.
            var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 240, Height = 240 } }.Write(text);
            // The bitmap takes its size from the pixel data and uses four bytes per pixel, so the
            // Marshal.Copy below fills it exactly.
            using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888));
            Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            // A fresh GUID per file keeps codes from overwriting each other's image, both within
            // one Scan call and when the same code is scanned again.
            var path = Path.Combine(Dir, Guid.NewGuid() + ".png");
            using (var file = File.Create(path))
                bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
            return path;
        }

        // Anna opens the Summer house's settings; the "Scan QR code" row.
        static SettingBlock OpenSiteSettings()
        {
            App.SignIn("anna", "anna1234");
            var ctx = Phone.Invoke(() => QuadaRio.App.Current.Context);
            // The site list fills in after sign-in, so this waits for site 2 before First below
            // looks it up; First would otherwise throw.
            App.WaitFor(() => ctx.User.UserSites.Any(s => s.ID == 2), "the site");
            // Built through Phone.Invoke so the view model is created on the phone's UI thread,
            // like the other app objects here.
            var settings = Phone.Invoke(() => new SettingsViewModel(ctx));
            App.Run(() => ctx.Push(settings));
            App.Run(() => settings.SiteListViewModel.GoToSite.ExecuteAsync(ctx.User.UserSites.First(s => s.ID == 2)));
            App.WaitForPage<Views.Settings.Site.SiteSettingsView>();
            // Single throws unless exactly one block on the page is bound to a ScanViewModel, so a
            // missing or duplicated scan row fails here.
            return Phone.Invoke(() => App.Page.Descendants().OfType<SettingBlock>().Single(b => b.ViewModel is ScanViewModel));
        }

        // Taps the row with the camera pointed at the codes, one after the other; waits for the listed results.
        static ScanViewModel Scan(SettingBlock row, int listed, params string[] codes)
        {
            // The paths are joined with Path.PathSeparator (':' on Unix-like systems), so three
            // codes become one variable holding three PNG paths.
            Environment.SetEnvironmentVariable("QUADARIO_SCAN_IMAGES", string.Join(Path.PathSeparator, codes.Select(Qr)));
            var vm = Phone.Invoke(() => (ScanViewModel)row.ViewModel);
            // A tap is simulated by running the command of the row content's first gesture
            // recognizer; the cast throws if that recognizer is not a TapGestureRecognizer.
            Phone.Invoke(() => ((TapGestureRecognizer)((View)row.Content).GestureRecognizers[0]).Command.Execute(null));
            App.WaitForPage<ScanResultView>();
            // Checking the count alone could pass while info is still loading, so every result
            // must also have IsLoading false.
            App.WaitFor(() => Phone.Invoke(() => vm.Results.Count == listed && vm.Results.All(r => !r.IsLoading)), $"{listed} results");
            return vm;
        }

        [Fact]
        public void ScanningShowsOneSensorThenAListThatKeepsEachCodeOnce()
        {
            var row = OpenSiteSettings();
            var vm = Scan(row, 1, Motion);
            Assert.True(Phone.Invoke(() => vm.HasSingleResult && !vm.HasManyResults));
            Assert.Equal(("Motion sensor", "X2.LORA." + Motion, "Normal"), Phone.Invoke(() => (vm.SingleResult.Name, vm.SingleResult.AddressID, vm.SingleResult.StatusText)));

            Phone.Back();
            App.WaitForPage<Views.Settings.Site.SiteSettingsView>();
            // The same view model still holds Motion from the first scan and keeps each code once,
            // so this scan adds only Smoke and the unknown code: 1 + 2 = 3 results, not 4.
            Scan(row, 3, Motion, Smoke, "not-a-sensor");
            Assert.True(Phone.Invoke(() => vm.HasManyResults && vm.SingleResult == null));
            var unknown = Phone.Invoke(() => vm.Results.Single(r => r.Code == "not-a-sensor"));
            // A code that matches no device has no info and no status, and it keeps its raw text
            // as its address ID.
            Assert.Equal((false, null, "not-a-sensor"), Phone.Invoke(() => (unknown.HasInfo, unknown.StatusText, unknown.AddressID)));
        }

        // The result rows of the list: (the tappable header, the edit panel under it).
        static (StackLayout Header, View Panel)[] Rows() => Phone.Invoke(() => App.Page.Descendants().OfType<StackLayout>()
            .Where(h => ScanResultView.GetEditStack(h) != null).Select(h => (h, ScanResultView.GetEditStack(h))).ToArray());

        /// <summary>
        /// Goes through IButtonController so that Clicked and the button's command fire as they
        /// would for a real tap, on the UI thread.
        /// </summary>
        static void Click(Button button) => Phone.Invoke(() => ((IButtonController)button).SendClicked());

        /// <summary>
        /// Single matches the toolbar item by its exact command object and throws if no item or
        /// more than one is bound to it.
        /// </summary>
        static void Toolbar(System.Windows.Input.ICommand command) => Phone.Invoke(() => App.Page.ToolbarItems.Single(t => t.Command == command).Command.Execute(null));

        [Fact]
        public void ResultsAreRefreshedExpandedShownRemovedAndCleared()
        {
            var vm = Scan(OpenSiteSettings(), 2, Smoke, Water);
            var smoke = App.Store.Addresses.Single(a => a.Id.EndsWith(Smoke));
            try
            {
                // Store changes are made under its Sync lock. Here the fault is set only in the
                // cloud, and the app sees it only after the refresh below.
                lock (App.Store.Sync) App.Store.SetStatus(smoke, "fault:battery");
                Toolbar(vm.RefreshInfo);
                // Results[0] is the smoke detector, the first code scanned; the app shows the
                // status "fault:battery" as "Fault: battery".
                App.WaitFor(() => Phone.Invoke(() => vm.Results[0].StatusText) == "Fault: battery", "the new status");
            }
            finally
            {
                // Runs in finally so that a failed wait still puts the detector's status back for
                // later tests.
                lock (App.Store.Sync) App.Store.SetStatus(smoke);
            }

            var rows = Rows();
            Assert.Equal(2, rows.Length);
            // Tapping the first header must open only its own edit panel; the second one stays
            // hidden.
            Phone.Invoke(() => rows[0].Header.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(rows[0].Header));
            Assert.True(Phone.Invoke(() => rows[0].Panel.IsVisible && !rows[1].Panel.IsVisible));

            // In the first row's panel, the first button opens the detector's dialog and the
            // second removes the row, as the steps below use them.
            var buttons = Phone.Invoke(() => rows[0].Panel.Descendants().OfType<Button>().ToArray());
            Click(buttons[0]);
            var dialog = App.WaitForPage<ModalDialog>();
            Assert.Equal("Smoke detector", Phone.Invoke(() => dialog.Title));
            Assert.NotEmpty(Phone.Invoke(() => dialog.Descendants().OfType<Views.Parts.ValueEntryList>().SelectMany(l => l.ItemsSource.Cast<object>()).ToList()));
            Phone.Back();
            App.WaitForPage<ScanResultView>();

            Click(buttons[1]);
            // Once the smoke row is removed, the one result left is the water alarm, and it
            // becomes SingleResult.
            App.WaitFor(() => Phone.Invoke(() => vm.Results.Count == 1 && vm.SingleResult.Code == Water), "the water alarm left");
            Toolbar(vm.ClearResults);
            // Clearing the list asks first, and the results go only after OK.
            App.WaitForDialog("Delete").Answer("OK");
            App.WaitFor(() => Phone.Invoke(() => vm.Results.Count) == 0, "no result");
        }

        [Fact]
        public void TheResultsAreMailedAndSavedToTheSite()
        {
            var vm = Scan(OpenSiteSettings(), 3, Motion, Water, "not-a-sensor");
            var devices = App.Store.Addresses.Where(a => a.Id.EndsWith(Motion) || a.Id.EndsWith(Water)).ToList();
            var site = App.Store.Sites.Single(s => s.Id == 2);
            // The log count before saving, so the finally block can remove exactly the log entries
            // the save appends.
            int logs = site.Logs.Count;
            try
            {
                // Rows()[1] is the water alarm, the second code scanned. Its new name is expected
                // in both the mail and the saved site.
                Phone.Invoke(() => Rows()[1].Panel.Descendants().OfType<Entry>().Single().Text = "Cellar water");
                Toolbar(vm.SendResults);
                // The first Email dialog takes the recipient and the second one confirms sending.
                App.WaitForDialog("Email").Answer("OK", "service@example.com");
                App.WaitForDialog("Email").Answer("OK");
                var mail = App.Store.Mails.Last();
                // One line per result, as address;name;system;signal type, joined with '\n'. The
                // unknown code keeps its text and leaves the three other fields empty.
                Assert.Equal(("service@example.com", $"X2.LORA.{Motion};Motion sensor;LORA;motion\nX2.LORA.{Water};Cellar water;LORA;water\nnot-a-sensor;;;"), (mail.To, mail.Body));

                Toolbar(vm.SaveResults);
                App.WaitForDialog("Save").Answer("Save");
                var done = App.WaitForDialog("Import done");
                // Both known sensors are saved and the unknown code counts as the single failure.
                Assert.Equal("2 detectors saved, 1 failed.", done.Message);
                done.Answer("OK");
                App.WaitFor(() => Phone.Invoke(() => vm.Results.Count) == 0, "the list emptied");
                Assert.All(devices, a => Assert.Equal(2, a.SiteId));
                Assert.Contains("Cellar water", Phone.Invoke(() => vm.Site.Addresses.Select(a => a.Name).ToList()));
            }
            finally
            {
                lock (App.Store.Sync)
                {
                    // Puts the two devices back on no site, restores the water alarm's seeded name
                    // and trims the appended logs.
                    devices.ForEach(a => a.SiteId = 0);
                    devices.Single(a => a.Id.EndsWith(Water)).Name = "Water alarm";
                    site.Logs.RemoveRange(logs, site.Logs.Count - logs);
                }
            }
        }
    }
}
