/*
 * Drives the app's address screen end to end: each test signs in and walks to an address with
 * Open, then works the screen through toolbar menus, buttons, entries and dialogs, and checks what
 * it shows against the cloud data held in App.Store. The helpers either read what is visible
 * (Shown, Texts, Row) or act as a user would (Command, Press, Edit, Type). Elements and view
 * models are reached only inside Phone.Invoke, and App.Store only under App.Store.Sync. A test
 * that changes the store or an environment variable puts it back in a finally block, because the
 * booted app and its store are static and kept for later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;
using QuadaRio.ViewModels;
using QuadaRio.ViewModels.SiteVM;
using QuadaRio.Views;
using QuadaRio.Views.Main;
using QuadaRio.Views.Site;
using Xamarin.Forms;
using Xunit;

namespace QuadaRio.Tests
{
    // The address screen, opened as a user does: sign in, pick the site in the menu, tap the address.
    public class AddressTests
    {
        /// <summary>
        /// Address IDs as App.Store knows them; Open finds an address by this ID in the chosen
        /// site, and Cloud finds its record in the store.
        /// </summary>
        const string Climate = "X2.LORA.70B3D5E75E00A104", Smoke = "X2.LORA.70B3D5E75E00A101", Siren = "X2.LORA.70B3D5E75E00A108",
            Apartment = "X2.VIRTUAL.AREA.1.1", Motion = "X2.LORA.70B3D5E75E00A102", Pump = "X2.LORA.70B3D5E75E00B205",
            EnergyMeter = "X2.LORA.70B3D5E75E00B202", Well = "X2.LORA.70B3D5E75E00B204";

        /// <summary>
        /// Runs once, before the first test of this class touches App, so every test starts from an
        /// already booted app.
        /// </summary>
        static AddressTests() => App.Boot();

        /// <summary>
        /// Signs in again on each call, so a test can switch accounts between Open calls; the
        /// returned model belongs to the address page now shown.
        /// </summary>
        static AddressViewModel Open(string user, string password, int siteId, string addressId)
        {
            var main = App.SignIn(user, password);
            var menu = Phone.Invoke(() => (MainViewModel)main.BindingContext);
            // The menu's site lists are read only after it has picked a current site.
            App.WaitFor(() => menu.CurrentSiteViewModel != null, "a site");
            // Single throws unless the ID occurs exactly once across owned and guest sites, so an
            // account without access to the site fails here.
            App.Run(() => Phone.Invoke(() => menu.OwnedSites.Concat(menu.GuestSites).Single(s => s.Site.ID == siteId)).SelectCommand.ExecuteAsync());
            var site = App.WaitForPage<SiteView>();
            var svm = Phone.Invoke(() => (SiteViewModel)site.BindingContext);
            // The site page can appear before its model holds this site's addresses, so the test
            // waits for the ID and the address together.
            App.WaitFor(() => svm.Site.ID == siteId && svm.Site.FindAddress(addressId) != null, "the site's addresses");
            Phone.Invoke(() => svm.NavigateToAddress.Execute(svm.Site.FindAddress(addressId)));
            var page = App.WaitForPage<AddressView>();
            var vm = Phone.Invoke(() => (AddressViewModel)page.BindingContext);
            // A timestamp with no update running means the first load is done, so the caller sees
            // real values rather than an empty screen.
            App.WaitFor(() => vm.Address.LastTimestamp != null && !vm.Address.Update.IsExecuting, "the address");
            return vm;
        }

        /// <summary>
        /// The store's own record of the address; callers hold App.Store.Sync while they read or
        /// change it.
        /// </summary>
        static CloudServer.State.Address Cloud(string id) => App.Store.FindAddress(id);

        // The screen reads today's log, so a sample the test adds is dated the given minutes ago, but not before midnight.
        // In the day's last minute the test waits for the next day, so that the screen still reads the day of the sample.
        static DateTime TodayMinutesAgo(double minutes)
        {
            Phone.WaitUntil(() => DateTime.UtcNow.TimeOfDay < TimeSpan.FromDays(1) - TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            var now = DateTime.UtcNow;
            // Example: at 00:02 UTC with 4 minutes, 23:58 falls before midnight, so the sample is
            // dated 00:00; at 10:00 it is dated 09:56.
            return now.AddMinutes(-minutes) > now.Date ? now.AddMinutes(-minutes) : now.Date;
        }

        // The texts of the address screen's visible views.
        static List<string> Shown() => Phone.Invoke(() => Texts(App.Shown<AddressView>().FindByName<View>("DetailView")).ToList());

        /// <summary>
        /// Walks the logical tree depth first, giving each Label's text before its children's; a
        /// hidden VisualElement drops its whole subtree, and null or empty texts are left out.
        /// </summary>
        static IEnumerable<string> Texts(Element e) => e is VisualElement v && !v.IsVisible ? Enumerable.Empty<string>()
            : ((IElementController)e).LogicalChildren.SelectMany(Texts).Prepend((e as Label)?.Text).Where(t => !string.IsNullOrEmpty(t));

        // Opens the lightning menu and taps the command.
        static void Command(string text)
        {
            // Index 2 ties the test to the toolbar's order; adding or moving an item there makes
            // this open another menu.
            Phone.Invoke(() => ((IMenuItemController)App.Shown<AddressView>().ToolbarItems[2]).Activate());
            App.TapText(text);
        }

        static void Press(string text)
        {
            // Waits until a button with exactly this text exists anywhere on the current page,
            // then clicks the first match as a tap would.
            App.WaitFor(() => App.Page.Descendants().OfType<Button>().Any(b => b.Text == text), $"button {text}");
            Phone.Invoke(() => ((IButtonController)App.Page.Descendants().OfType<Button>().First(b => b.Text == text)).SendClicked());
        }

        [Fact]
        public void AnAddressShowsItsStatusAndValuesAndARefreshShowsAChange()
        {
            var vm = Open("anna", "anna1234", 1, Climate);
            // The stats line appears after the address loads, so the test waits for it before
            // taking the texts.
            App.WaitFor(() => Shown().Any(t => t.StartsWith("Temperature ") && t.Contains(", Humidity ")), "24 hours of both stats");
            var shown = Shown();
            // The first two texts are the address name and its status.
            Assert.Equal(new[] { "Living room climate", "Normal" }, shown.Take(2));
            Assert.Contains(shown, t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+\.\d °C$"));
            Assert.Contains(shown, t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+ %$"));
            // A status set in the store reaches the screen only through the refresh below.
            lock (App.Store.Sync)
                App.Store.SetStatus(Cloud(Climate), "fault:battery");
            try
            {
                App.TapToolbar("Address.Update");
                App.WaitFor(() => Shown().Contains("Fault: battery"), "the fault after the refresh");
                // The fault also turns the status text red.
                Assert.Equal(Color.Red, Phone.Invoke(() => vm.Address.StatusTextColor));
            }
            finally
            {
                // Runs SetStatus without a status even when an assertion failed, since the store
                // outlives this test.
                lock (App.Store.Sync)
                    App.Store.SetStatus(Cloud(Climate));
            }
        }

        [Fact]
        public void ArmingAnAreaWithNotOkSensorsCountsDownAndArmsOnlyWhenTheUserArmsAnyway()
        {
            var vm = Open("anna", "anna1234", 1, Apartment);
            // The area starts disarmed.
            Assert.Contains("Disarmed", Shown());
            Command("Arm");
            var dialog = App.WaitForPage<TimedDialog>();
            var countdown = Phone.Invoke(() => (TimedDialogViewModel)dialog.BindingContext);
            App.WaitFor(() => countdown.HasItems, "the not-OK sensors");
            // Only visible items count: the dialog lists one not-OK sensor by name.
            Assert.Equal(new[] { "Front door" }, Phone.Invoke(() => countdown.ItemList.Where(i => i.IsVisible).Select(i => i.Name).ToArray()));
            Press("Cancel");
            App.WaitFor(() => App.Page is AddressView, "the address screen");
            // Cancel sends no arm command, so the store's area status still holds the disabled
            // flag.
            lock (App.Store.Sync)
                Assert.Contains("area:disabled", Cloud(Apartment).Status);

            Command("Arm");
            App.WaitForPage<TimedDialog>();
            // Arming despite the listed sensor makes the screen show Armed.
            Press("Arm anyway");
            App.WaitFor(() => App.Page is AddressView && Shown().Contains("Armed"), "armed");
            Assert.Equal("\uF023", Phone.Invoke(() => ((FontImageSource)vm.LockIcon).Glyph));
            Command("Disarm");
            // Disarm asks for confirmation first; OK goes ahead.
            App.WaitForDialog("Disarm").Answer("OK");
            App.WaitFor(() => App.Page is AddressView && Shown().Contains("Disarmed"), "disarmed");

            // Left to run out, the countdown arms as well.
            Command("Arm home");
            dialog = App.WaitForPage<TimedDialog>();
            countdown = Phone.Invoke(() => (TimedDialogViewModel)dialog.BindingContext);
            // A duration of 1 lets the countdown run out soon, with no tap.
            Phone.Invoke(() => countdown.Duration = 1);
            App.WaitFor(() => App.Page is AddressView && Shown().Contains("Armed home"), "armed home");
            Command("Disarm");
            App.WaitForDialog("Disarm").Answer("OK");
            App.WaitFor(() => App.Page is AddressView && Shown().Contains("Disarmed"), "disarmed");
        }

        [Fact]
        public void TheDeviceTypeDecidesTheValuesShown()
        {
            // The regex checks the order and units of the three pump texts that contain m/s.
            Open("anna", "anna1234", 2, Pump);
            // Velocity as the main value, then acceleration and its peak.
            Assert.Matches(@"^[\d.]+ mm/s\|[\d.]+ m/s²\|[\d.]+ m/s²$", string.Join("|", Shown().Where(t => t.Contains("m/s"))));
            Open("anna", "anna1234", 2, EnergyMeter);
            App.WaitFor(() => Shown().Contains("Energy"), "the energy usage");
            // Energy usage shows a kWh total with a kWh/h rate in brackets on the next line.
            Assert.Contains(Shown(), t => t.EndsWith(" kWh/h)") && t.Contains(" kWh\n("));
            // A motion sensor's and a door's intervals of today are drawn as bars on their timelines. Each gets one of its own,
            // since the seed's first of the day comes in the morning.
            var on = TodayMinutesAgo(4);
            // Off lies halfway between on and now: with on 4 minutes ago, off is about 2 minutes
            // ago, so both fall in today's log and before now.
            var off = on + (DateTime.UtcNow - on) / 2;
            foreach (var id in new[] { Motion, "X2.LORA.70B3D5E75E00A103" })
            {
                lock (App.Store.Sync)
                {
                    // A sample with the activity mask starts an interval, and a sample of 0 ends
                    // it.
                    App.Store.AddSample(Cloud(id), Cloud(id).ActivityMask, on);
                    App.Store.AddSample(Cloud(id), 0, off);
                }
                try
                {
                    Open("anna", "anna1234", 1, id);
                    // Passes only once the chart has items and its snapshot has at least one
                    // non-transparent pixel, that is, once bars were drawn.
                    App.WaitFor(() => Phone.Invoke(() => App.Shown<AddressView>().Descendants().OfType<Plots.ActivityChart>().Any(c => c.IsVisible && c.ItemsSource?.Cast<object>().Any() == true
                        && c.Snapshot != null && SkiaSharp.SKBitmap.FromImage(c.Snapshot).Pixels.Any(p => p.Alpha != 0))), "the activity timeline");
                }
                finally
                {
                    lock (App.Store.Sync)
                    {
                        // Removes the two samples and the site log entries made for them, matched
                        // by time, so later tests see only the seed.
                        Cloud(id).Samples.RemoveAll(x => x.Time == on || x.Time == off);
                        App.Store.FindSite(1).Logs.RemoveAll(l => l.AddressId == id && (l.Time == on || l.Time == off));
                    }
                }
            }
        }

        [Fact]
        public void ASmokeTestSilencesTheSmokeAlarmForTenMinutes()
        {
            var at = TodayMinutesAgo(2);
            lock (App.Store.Sync)
                App.Store.AddSample(Cloud(Smoke), 0x8, at);
            try
            {
                Open("anna", "anna1234", 1, Smoke);
                // The end time is the sample's time plus ten minutes, in local time and short time
                // format; a sample at 08:00 local shows 08:10.
                Assert.Contains($"Smoke alarm silenced until {at.ToLocalTime().AddMinutes(10):t}", Shown());
            }
            finally
            {
                // Removed by its exact time even if the check failed.
                lock (App.Store.Sync)
                    Cloud(Smoke).Samples.RemoveAll(x => x.Time == at);
            }
        }

        [Fact]
        public void AnOutputIsSetHighForAtMostFiveMinutesAndZeroTurnsItOff()
        {
            Open("anna", "anna1234", 1, Siren);
            Command("Activate output");
            // The dialog's entry gets 500, yet the store's end time lies 290 to 300 seconds ahead:
            // the request is cut to five minutes, with slack for the time spent since.
            App.WaitForDialog("Activate output").Answer("OK", "500");
            App.WaitFor(() => App.Page is AddressView && Shown().Contains("Output on"), "the output high");
            lock (App.Store.Sync)
                Assert.InRange((Cloud(Siren).OutputUntil.Value - DateTime.UtcNow).TotalSeconds, 290, 300);
            Command("Activate output");
            // Zero turns the output off, and the status goes back to Normal.
            App.WaitForDialog("Activate output").Answer("OK", "0");
            App.WaitFor(() => App.Page is AddressView && Shown().Contains("Normal"), "the output off");
        }

        [Fact]
        public void AcknowledgingAnAlarmMarksItOnTheScreen()
        {
            try
            {
                Open("anna", "anna1234", 1, Smoke);
                Command("Acknowledge");
                // The alarm text gains an acknowledged mark.
                App.WaitFor(() => App.Page is AddressView && Shown().Contains("Alarm: fire (acknowledged)"), "the acknowledged alarm");
            }
            finally
            {
                lock (App.Store.Sync)
                    Cloud(Smoke).Acknowledged = 0;
            }
        }

        [Fact]
        public void OnlyStaffGetInstallationAndCalibrationMode()
        {
            // A regular user's address offers no install_mode command.
            Assert.DoesNotContain("install_mode", Open("anna", "anna1234", 1, Motion).Address.AvailableCommands.Keys);
            // The staff account gets access to site 2 for this test only; it is used on site 1
            // with no change.
            lock (App.Store.Sync)
                App.Store.FindSite(2).Users["tech"] = null;
            try
            {
                // Each mode's command is checked by the raw info the store logs for that address.
                foreach (var (site, id, mode, raw) in new[] { (1, Motion, "Installation mode", "6:261"), (2, Well, "Calibration mode", "6:512") })
                {
                    Open("tech", "tech1234", site, id);
                    Command(mode);
                    App.WaitForDialog(mode).Answer("OK");
                    // The store's log is read under its lock, since the command reaches the store
                    // apart from the screen.
                    App.WaitFor(() => { lock (App.Store.Sync) return App.Store.FindSite(site).Logs.Any(l => l.AddressId == id && l.InfoRaw == raw); }, mode);
                }
            }
            finally
            {
                lock (App.Store.Sync)
                    App.Store.FindSite(2).Users.Remove("tech");
            }
        }

        [Fact]
        public void AGuestWhoMayOnlyLookIsToldACommandIsNotAllowed()
        {
            // A guest account that may only look.
            Open("gustav", "gustav1234", 1, Siren);
            Command("Activate output");
            // The first dialog is answered as a permitted user would answer it; the refusal comes
            // afterwards in a dialog of its own.
            App.WaitForDialog().Answer("OK", "10");
            App.WaitForDialog("Not allowed").Answer("OK");
            App.WaitFor(() => App.Page is AddressView, "the address screen");
            // No end time in the store shows the command never took effect.
            lock (App.Store.Sync)
                Assert.Null(Cloud(Siren).OutputUntil);
        }

        [Fact]
        public void TheStatGraphOpensAStatInTheGraphViewWithMoreSeriesAverageMarkersAndAlarmLimits()
        {
            var vm = Open("anna", "anna1234", 1, Climate);
            // The address page's 24 hour line has points before the graph is opened.
            App.WaitFor(() => Phone.Invoke(() => App.Shown<AddressView>().Descendants().OfType<Views.Address.AddressStatGraph>().Single().Descendants().OfType<Syncfusion.SfChart.XForms.SfChart>()
                .Single().Series.OfType<Syncfusion.SfChart.XForms.FastLineSeries>().Single().ItemsSource is IEnumerable<Model.Stats.DataPoint> p && p.Any()), "the 24 h line");
            // The stat menu's entries (a CollectionView the platform stand-in does not fill) run this with their key.
            Phone.Invoke(() => vm.ShowStatGraph.Execute(vm.StatOptions.Single(o => o.DisplayName == "Temperature").Key));
            var graph = App.WaitForPage<Plots.Graph.GraphView>();
            var gvm = Phone.Invoke(() => (Plots.Graph.GraphViewModel)graph.BindingContext);
            // The graph starts with one series, the chosen stat, and the test waits until its
            // points arrive.
            App.WaitFor(() => gvm.Items.Count == 1 && gvm.Items[0].StatSeries.AllPoints.Any(), "the temperature series");
            // The menu's switches: markers, alarm levels, moving average.
            Phone.Invoke(() => graph.Descendants().OfType<Switch>().ToList().ForEach(s => s.IsToggled = true));
            // Turning every switch on adds one visible moving average.
            App.WaitFor(() => gvm.AverageItems.Count() == 1 && gvm.AverageItems.Single().IsVisible, "the moving average");
            Phone.Invoke(() =>
            {
                var item = gvm.Items.Single();
                Assert.True(item.MarkerSeries.IsVisible);
                // The visible alarm lines sit at 16 and 28, the values the temperature settings
                // show as current.
                Assert.Equal(new[] { 16.0, 28.0 }, item.HorizontalAnnotations.Where(h => h.IsVisible).Select(h => h.Y1));
                // The alarm range properties, rounded to one decimal.
                Assert.Equal((14.4, 30.8), (Math.Round(gvm.MinAlarmValue.Value, 1), Math.Round(gvm.MaxAlarmValue.Value, 1)));
                // This zoom is undone by ResetZoom below.
                graph.FindByName<Syncfusion.SfChart.XForms.DateTimeAxis>("primaryAxis").ZoomFactor = 0.25;
            });
            // The average's remove button takes it off the list and the chart.
            var average = Phone.Invoke(() => gvm.AverageItems.Single());
            Phone.Invoke(() => average.RemoveCommand.Execute(null));
            // Removal takes effect at once: the list is empty and the chart no longer holds the
            // series.
            Assert.Empty(Phone.Invoke(() => gvm.AverageItems.ToList()));
            Assert.DoesNotContain(average.PlotSeries, Phone.Invoke(() => graph.FindByName<Syncfusion.SfChart.XForms.SfChart>("Plot").Series.ToList()));
            App.Tap("ResetZoom");
            Assert.Equal(1, Phone.Invoke(() => graph.FindByName<Syncfusion.SfChart.XForms.DateTimeAxis>("primaryAxis").ZoomFactor));
            // A from-date after the to-date is refused; a later one within the range is taken.
            var from = Phone.Invoke(() => graph.Descendants().OfType<DatePicker>().First());
            // The range runs from six days before today to today. Tomorrow is after the to-date
            // and leaves six days ago in place; three days ago lies inside the range and is taken.
            foreach (var (day, taken) in new[] { (1, -6), (-3, -3) })
            {
                Phone.Invoke(() => from.Date = DateTime.Today.AddDays(day));
                Assert.Equal(DateTime.Today.AddDays(taken), Phone.Invoke(() => gvm.FromDate));
            }

            // Adds a second series: pick the address, confirm, pick the stat, confirm.
            App.Tap("PickNewSeries");
            App.TapText("Yard > Yard climate");
            Press("OK");
            App.TapText("Humidity");
            Press("OK");
            App.WaitFor(() => gvm.Items.Count == 2 && gvm.Items[1].StatSeries.AllPoints.Any(), "the yard's humidity");
            // The new series is named by address, stat and unit.
            Assert.Equal("Yard climate, Humidity (%)", Phone.Invoke(() => gvm.Items[1].StatSeries.Name));

            App.Tap("ShowHelp");
            App.WaitForDialog("Help").Answer("OK");
            // Reset takes a range after today back to the last seven days.
            var to = Phone.Invoke(() => graph.Descendants().OfType<DatePicker>().Last());
            // The to-date is set first; set before it, a from-date of day 7 would be after today
            // and refused.
            Phone.Invoke(() => { to.Date = DateTime.Today.AddDays(9); from.Date = DateTime.Today.AddDays(7); });
            App.Tap("Reset");
            // Reset gives the last seven days, today included.
            Assert.Equal((DateTime.Today.AddDays(-6), DateTime.Today), Phone.Invoke(() => (gvm.FromDate, gvm.ToDate)));

            // A vibration stat: a series per axis, each with its alarm lines at the pump's thresholds.
            vm = Open("anna", "anna1234", 2, Pump);
            Phone.Invoke(() => vm.ShowStatGraph.Execute("extra_raw_mlt_rms_acc"));
            // The vibration stat opens one series per axis of the pump.
            App.WaitFor(() => gvm.Items.Count == 3 && gvm.Items.All(i => i.Address.ID == Pump), "the pump's three axes");
            Phone.Invoke(() =>
            {
                Assert.Equal(new[] { "X m/s²", "Y m/s²", "Z m/s²" }, gvm.Items.Select(i => i.StatSeries.Description));
                // Every axis gets the same lines at 3, 5 and 8, the acceleration triple that the
                // threshold editor shows for the X axis.
                Assert.All(gvm.Items, i => Assert.Equal(new[] { 3.0, 5.0, 8.0 }, i.HorizontalAnnotations.Select(h => h.Y1)));
            });
        }

        // Opens the side menu and taps the setting's row.
        static Views.Address.ConfigEditPage Edit(string setting)
        {
            // Index 3 is the side menu; its rows are tapped by their label text, the name plus a
            // colon.
            Phone.Invoke(() => ((IMenuItemController)App.Shown<AddressView>().ToolbarItems[3]).Activate());
            App.TapText(setting + ":");
            return App.WaitForPage<Views.Address.ConfigEditPage>();
        }

        /// <summary>
        /// Sets the first visible entry with this keyboard, so on a page with two such entries the
        /// first in tree order gets the text.
        /// </summary>
        static void Type(Page page, Keyboard keyboard, string text) =>
            Phone.Invoke(() => page.Descendants().OfType<Entry>().First(e => e.Keyboard == keyboard && e.IsVisible).Text = text);

        // The setting's row in the side menu: name, current and pending value.
        static string[] Row(string setting) => Phone.Invoke(() => App.Shown<AddressView>().Descendants().OfType<Label>()
            .First(l => l.Text == setting + ":").Parent.LogicalChildren.OfType<Label>().Skip(2).Select(l => l.Text).ToArray());

        [Fact]
        public void ASavedSensorSettingIsPendingUntilTheSensorTakesItAndCancelKeepsTheOldValue()
        {
            Open("anna", "anna1234", 1, Climate);
            try
            {
                var page = Edit("Minimum temperature");
                Type(page, Keyboard.Numeric, "18");
                Press("Save");
                // A saved value waits as pending next to the current one until the sensor takes
                // it.
                App.WaitFor(() => Row("Minimum temperature").SequenceEqual(new[] { "16 °C", "18 °C" }), "the pending value");
                // The value is queued for the sensor in the record's Sent map, keyed by setting.
                lock (App.Store.Sync)
                    Assert.Equal("18", (string)Cloud(Climate).Sent["config_min_temp"]);

                page = Edit("Maximum temperature");
                Type(page, Keyboard.Numeric, "30");
                Press("Cancel");
                App.WaitFor(() => App.Page is AddressView, "the address screen");
                // Cancel leaves the row with its current value and no pending one, and nothing
                // goes to the sensor.
                Assert.Equal(new[] { "28 °C", "" }, Row("Maximum temperature"));
                lock (App.Store.Sync)
                    Assert.False(Cloud(Climate).Sent.ContainsKey("config_max_temp"));
            }
            finally
            {
                // Clears the queued settings, so each test starts with no pending values.
                lock (App.Store.Sync)
                    Cloud(Climate).Sent.Clear();
            }
        }

        [Fact]
        public void ANumberIsTakenFromTheSliderOrTheEntryWithinItsBoundsAndTextThatIsNoNumberIsIgnored()
        {
            Open("anna", "anna1234", 1, Climate);
            try
            {
                var page = Edit("Minimum temperature");
                // A slider value of 22.4 becomes the entry text 22, a whole number.
                Phone.Invoke(() => page.Descendants().OfType<Slider>().Single().Value = 22.4);
                Assert.Equal("22", Phone.Invoke(() => page.Descendants().OfType<Entry>().First(e => e.Keyboard == Keyboard.Numeric).Text));
                // Text that is no number is ignored on save, and the pending value stays the
                // slider's 22.
                Type(page, Keyboard.Numeric, "warm");
                Press("Save");
                App.WaitFor(() => Row("Minimum temperature")[1] == "22 °C", "22 pending");
                page = Edit("Minimum temperature");
                // 150 lies above the setting's range and is saved as its highest value, 100.
                Type(page, Keyboard.Numeric, "150");
                Press("Save");
                App.WaitFor(() => Row("Minimum temperature")[1] == "100 °C", "the highest value pending");
            }
            finally
            {
                lock (App.Store.Sync)
                    Cloud(Climate).Sent.Clear();
            }
        }

        [Fact]
        public void AnOptionGoesToTheSensorAndANameToTheCloud()
        {
            Open("anna", "anna1234", 1, Smoke);
            try
            {
                Edit("Siren mode");
                App.TapText("Siren off");
                Press("Save");
                App.WaitFor(() => Row("Siren mode")[1] == "Siren off", "the pending option");
                // The name is the cloud's own field, so it changes the title with no pending
                // stage.
                Type(Edit("Name"), Keyboard.Default, "Kitchen smoke 2");
                Press("Save");
                App.WaitFor(() => Phone.Invoke(() => App.Shown<AddressView>().Title) == "Kitchen smoke 2", "the new name");
                // The option goes out as its code, 0 for siren off, while the name is stored on
                // the record itself.
                lock (App.Store.Sync)
                    Assert.Equal(("Kitchen smoke 2", "0"), (Cloud(Smoke).Name, (string)Cloud(Smoke).Sent["config_siren_mode"]));
            }
            finally
            {
                lock (App.Store.Sync)
                {
                    Cloud(Smoke).Sent.Clear();
                    // Restores the seed name.
                    Cloud(Smoke).Name = "Kitchen smoke";
                }
            }
        }

        [Fact]
        public void StaffPlaceTheGatewayAtTheirPositionOrAtASearchedPlaceAndUsersDoNotSeeThatSetting()
        {
            const string Gateway = "SE.4711.GWP.SIP.0001";
            Open("anna", "anna1234", 1, Gateway);
            // A regular user's settings menu has no Coordinates row.
            Assert.DoesNotContain(Phone.Invoke(() => App.Shown<AddressView>().Descendants().OfType<Label>().Select(l => l.Text).ToList()), t => t == "Coordinates:");
            // Kept so finally can put it back; QUADARIO_LOCATION gives the device position that
            // the editor reads.
            var location = Environment.GetEnvironmentVariable("QUADARIO_LOCATION");
            Environment.SetEnvironmentVariable("QUADARIO_LOCATION", "59.6099,16.5448");
            // Without stored coordinates the editor starts at the device position.
            lock (App.Store.Sync)
                Cloud(Gateway).Config.Remove("config_coordinates");
            try
            {
                Open("tech", "tech1234", 1, Gateway);
                var page = Edit("Coordinates");
                App.WaitFor(() => Phone.Invoke(() => ((ConfigEntryViewModel)page.BindingContext).LatLngValue.Latitude) == 59.6099, "the map at the position");
                Press("Save");
                // A gateway setting is written straight to the record's Config, not queued in Sent
                // as a sensor setting is.
                App.WaitFor(() => { lock (App.Store.Sync) return (string)Cloud(Gateway).Config.GetValueOrDefault("config_coordinates") == "59.6099,16.5448"; }, "the position");
                Type(page = Edit("Coordinates"), Keyboard.Text, "Kungsgatan 1, Uppsala");
                // The search moves the map to the place found for the typed text.
                App.Tap("AddressSearch");
                App.WaitFor(() => Phone.Invoke(() => ((ConfigEntryViewModel)page.BindingContext).LatLngValue.Latitude) == 59.8586, "the map at Uppsala");
                Press("Save");
                // The row's current value now starts with the searched latitude.
                App.WaitFor(() => Row("Coordinates")[0].StartsWith("59.8586"), "Uppsala");
            }
            finally
            {
                // Restores the variable, and removes it again if it was unset, since a null value
                // deletes it.
                Environment.SetEnvironmentVariable("QUADARIO_LOCATION", location);
                lock (App.Store.Sync)
                    Cloud(Gateway).Config["config_coordinates"] = "59.3326,18.0649";
            }
        }

        [Fact]
        public void StaffSetAVibrationSensorsTriggersAndThresholds()
        {
            lock (App.Store.Sync)
                App.Store.FindSite(2).Users["tech"] = null;
            try
            {
                Open("tech", "tech1234", 2, Pump);
                // The current trigger modes read as one line: velocity, acceleration and peak.
                Assert.Equal("Velocity: Alarm only; acceleration: Warning and alarm; peak: Pre-warning, warning and alarm", Row("Trigger mode")[0]);
                var page = Edit("Trigger mode");
                // Index 0 of the RMS velocity picker means Off, as the pending line then shows.
                Phone.Invoke(() => page.Descendants().OfType<Picker>().First(p => p.Title == "RMS velocity").SelectedIndex = 0);
                Press("Save");
                App.WaitFor(() => Row("Trigger mode")[1].StartsWith("Velocity: Off; acceleration: Warning and alarm;"), "the pending triggers");

                page = Edit("Threshold values");
                // The X axis: velocity, acceleration and peak, each pre-warning, warning and alarm.
                Assert.Equal("2.8 4.5 7.1 3 5 8 12 18 25", Phone.Invoke(() => string.Join(" ", page.Descendants().OfType<Entry>()
                    .Where(e => e.BindingContext is Views.Address.Config.ThresholdLevels).Take(9).Select(e => e.Text))));
                // The first numeric threshold entry is the X axis velocity pre-warning.
                Phone.Invoke(() => page.Descendants().OfType<Entry>().First(e => e.Keyboard == Keyboard.Numeric && e.BindingContext is Views.Address.Config.ThresholdLevels).Text = "3.5");
                Press("Save");
                App.WaitFor(() => { lock (App.Store.Sync) return Cloud(Pump).Sent.ContainsKey("config_mlt_thresholds"); }, "the thresholds sent");
                // The sent string parses back with MLTThresholds.Parse, so the new 3.5 is checked
                // in its place.
                lock (App.Store.Sync)
                    Assert.Equal(3.5m, Utils.MLTThresholds.Parse((string)Cloud(Pump).Sent["config_mlt_thresholds"]).X.RMSVelocity.PreWarn);
            }
            finally
            {
                lock (App.Store.Sync)
                {
                    App.Store.FindSite(2).Users.Remove("tech");
                    Cloud(Pump).Sent.Clear();
                }
            }
        }

        [Fact]
        public void TheFilesOfAnAddressAreListedSearchedAndOpened()
        {
            Open("anna", "anna1234", 1, Siren);
            // The same side menu as in Edit, toolbar item 3.
            Phone.Invoke(() => ((IMenuItemController)App.Shown<AddressView>().ToolbarItems[3]).Activate());
            App.Tap("ShowFiles");
            var dialog = App.WaitForPage<FileListDialog>();
            var files = Phone.Invoke(() => (FileListViewModel)dialog.BindingContext);
            App.WaitFor(() => files.HasFiles, "the files");
            // The search hides a file that does not match and shows it again for a match in any
            // letter case.
            App.Type("SearchText", "manual");
            Assert.False(Phone.Invoke(() => files.Files.Single().IsVisible));
            App.Type("SearchText", "INSTALL");
            Assert.True(Phone.Invoke(() => files.Files.Single().IsVisible));
            App.Tap("OpenLink");
            // The link is opened through Launcher, whose last opened URI is the file's.
            var link = Xamarin.Essentials.Launcher.OpenedUris.Last();
            Assert.EndsWith("/files/1/X2.LORA.70B3D5E75E00A108/installation.txt", link);
            // The link is served, and its text is the file's content.
            using (var http = new System.Net.Http.HttpClient())
                Assert.StartsWith("Siren installed", http.GetStringAsync(link).Result);
            Press("OK");
            App.WaitFor(() => App.Page is AddressView, "the address screen");

            Open("anna", "anna1234", 1, Climate);
            Phone.Invoke(() => ((IMenuItemController)App.Shown<AddressView>().ToolbarItems[3]).Activate());
            App.Tap("ShowFiles");
            // An address with no files shows this message instead of a list.
            App.WaitFor(() => Phone.Invoke(() => App.Page.Descendants().OfType<Label>().Any(l => l.Text == "No files available" && l.IsVisible)), "no files");
            Press("OK");
            App.WaitFor(() => App.Page is AddressView, "the address screen");
        }
    }
}
