/*
 * Drives the app's main screen and site view and checks what they show: the site menu, the site
 * tabs, the toolbar pages, the overview, the climate plots, the address list and the history. The
 * helpers find views by walking the element tree from the menu flyout or the current page, fire
 * their tap, swipe or touch handlers directly, and wait on view-model state through App.WaitFor.
 * Views and view models are read and changed inside Phone.Invoke, so the work runs on the phone's
 * thread. OpenSite and NewCustomerSite set up each test: the first signs in and switches to a site
 * until its data has loaded, and the second seeds a new customer site in the store, under its
 * lock, before sign-in. The first test resets the stored last-site preference in a finally block,
 * and the welcome-page test signs out at its end.
 */
using System;
using System.Linq;
using Android.Host;
using CloudServer.State;
using QuadaRio.ViewModels;
using QuadaRio.ViewModels.SiteVM;
using QuadaRio.Views;
using QuadaRio.Views.Main;
using QuadaRio.Views.Site;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xunit;

namespace QuadaRio.Tests
{
    // The main screen and the site view: the site menu, the site tabs and what they show.
    public class SiteViewTests
    {
        /// <summary>
        /// Reads the view's binding context on the phone's thread and casts it to T, so a context
        /// of another type throws InvalidCastException inside the test.
        /// </summary>
        static T Vm<T>(BindableObject view) => Phone.Invoke(() => (T)view.BindingContext);

        /// <summary>
        /// An expression-bodied property, so App.Shown runs again on each access; after
        /// Phone.Restart it is not tied to an earlier main view.
        /// </summary>
        static MainView Main => App.Shown<MainView>();

        // A user's tap on a view: every tap recognizer on it fires.
        static void TapView(Func<View> find) => Phone.Invoke(() =>
        {
            // find runs inside the Invoke, so the tree is searched on the same thread that fires
            // the taps.
            var view = find();
            // ToList copies the recognizers before any fires, so a handler that changes the
            // collection cannot break the loop.
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                tap.SendTapped(view);
        });

        // True when a label with the text is on the menu or the current page and nothing above it is hidden.
        static bool Showing(string text) => Phone.Invoke(() =>
            new Element[] { Main.Flyout, App.Page }.SelectMany(p => p.Descendants()).OfType<Label>().Any(l => l.Text == text && Visible(l)));

        /// <summary>
        /// An element counts as visible only if it and every ancestor up to the root are visible,
        /// because a hidden VisualElement hides all below it. Ancestors that are not VisualElements
        /// are passed over, and a null element gives true.
        /// </summary>
        static bool Visible(Element e)
        {
            for (; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsVisible)
                    return false;
            return true;
        }

        // The row of the site in the menu: tapping it picks the site.
        static void TapSite(string name) => TapView(() => Main.Flyout.Descendants().OfType<SiteItemView>()
            .Single(v => ((SiteItem)v.BindingContext).Site.Name == name).Descendants().OfType<BoxView>().First(b => b.GestureRecognizers.Any()));

        // The chevron beside the row with that name in the menu: it opens or closes the row's drawings.
        static void TapChevron(string name) => TapView(() =>
        {
            // Starts at the first label with the name, which can sit deep inside its row.
            Element row = Main.Flyout.Descendants().OfType<Label>().First(l => l.Text == name);
            // Climbs to the smallest ancestor that holds a label for which GetChildStack is
            // non-null, which is taken as the row's chevron. If no ancestor holds one, the loop
            // reaches a null parent and throws, which fails the test.
            while (!row.Descendants().OfType<Label>().Any(l => SiteItemView.GetChildStack(l) != null))
                row = row.Parent;
            // Returns that label; the tap recognizers on it open or close the row's children.
            return row.Descendants().OfType<Label>().First(l => SiteItemView.GetChildStack(l) != null);
        });

        // Taps the row of the menu showing the text (a drawing): the nearest view around it that takes taps.
        static void TapInMenu(string text) => TapView(() =>
        {
            // The first label in the menu with the text, so a duplicate text further down is never
            // reached.
            Element e = Main.Flyout.Descendants().OfType<Label>().First(l => l.Text == text);
            // Climbs until it reaches a View with a tap recognizer. The cast below holds because
            // the loop stops only on a View.
            while (!(e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()))
                e = e.Parent;
            return (View)e;
        });

        // Signs in with the app in English (a test before may have left another language).
        static MainView SignIn(string user, string password)
        {
            // Signs out first, so App.SignIn starts from the signed-out state whatever the
            // previous test left.
            App.SignedOut();
            // The language is set before sign-in, so the labels match the English texts the tests
            // search for.
            Phone.Invoke(() => Utils.Languages.SetLanguage("en"));
            return App.SignIn(user, password);
        }

        // Signs in and shows the site with that id, its addresses, history and stats loaded.
        static SiteViewModel OpenSite(string user, string password, int siteId)
        {
            var menu = Vm<MainViewModel>(SignIn(user, password));
            // The app shows some site on its own after sign-in; this waits for that before
            // checking which one it is.
            App.WaitFor(() => menu.CurrentSiteViewModel != null, "a site");
            // Taps the menu row only when another site is shown. The name comes from the user's
            // own site list, and Single throws if the user does not have that site.
            if (Phone.Invoke(() => menu.CurrentSiteViewModel.Site.ID) != siteId)
                TapSite(Phone.Invoke(() => menu.User.UserSites.Single(s => s.ID == siteId).Name));
            // Waits for both the view model and a shown SiteView, since either can switch before
            // the other.
            App.WaitFor(() => menu.CurrentSiteViewModel?.Site.ID == siteId && App.Shown<SiteView>() != null, $"site {siteId}");
            var svm = menu.CurrentSiteViewModel;
            // Waits until addresses and history are non-empty and no update is running, so tests
            // read settled data. A site with neither would time out here; the door and service
            // entry from NewCustomerSite meet this even with zero logs.
            App.WaitFor(() => svm.Site.Addresses.Any() && svm.Site.History.Any() && !svm.Site.UpdateSemaphore.IsBusy, "the site's data");
            return svm;
        }

        // A staff user of a new customer whose one site has no position, no alarm actions, one door
        // and the log given; returns the site's id.
        static int NewCustomerSite(string user, int logs)
        {
            // Boots the app before its store is used.
            App.Boot();
            var store = App.Store;
            // Every change to the store is made under its Sync lock, the same lock the tests take
            // when they read it.
            lock (store.Sync)
            {
                // The password is the user name plus "1234", which matches what the tests pass to
                // OpenSite, e.g. "historian" gives "historian1234".
                store.CreateAccount(user, user + "@example.com", "", user + "1234", "en");
                var u = store.FindUser(user);
                u.Rights.Add("CUSTOMER_ADMIN");
                // CreateSite returns a keyed result; its "ID" entry is cast to the site's int id.
                int id = (int)store.CreateSite(u, user + " site", "", "")["ID"];
                var site = store.FindSite(id);
                // The door id carries the user name in upper case, so each seeded site gets its
                // own door id.
                var door = new Address { Id = "X2.LORA." + user.ToUpperInvariant(), Name = "Cellar door", Type = 21, SiteId = id, SignalType = "door", Changed = store.Now, LastSeen = store.Now };
                store.Addresses.Add(door);
                // Alternates open and closed, each entry 10 minutes older than the one before. For
                // logs = 3: open at now−5 min, closed at now−15 min, open at now−25 min.
                for (int i = 0; i < logs; i++)
                    store.Log(site, door, i % 2 == 0 ? LogType.DoorOpen : LogType.DoorClosed, at: store.Now.AddMinutes(-10 * i - 5));
                // One more entry with no address, so the site has logs + 1 entries. With 150 logs
                // that is 151: 100 on the first history page and 51 on the second.
                store.Log(site, null, LogType.MailServiceRequest, u, "Service visit booked");
                return id;
            }
        }

        // Does what the action does and waits for the toast it shows.
        static void Toast(Action action, string text)
        {
            // Counts the phone's lines before the action, so only a toast logged after it
            // satisfies the wait, not the same text from earlier.
            int from = Phone.Lines.Count;
            action();
            App.WaitFor(() => Phone.Lines.Skip(from).Contains("Toast: " + text), text);
        }

        // True when the view's last picture has a painted pixel.
        static bool Painted(SKCanvasView view) => Phone.Invoke(() =>
        {
            // The bitmap is disposed when the lambda ends; only its pixels are needed.
            using var bitmap = SKBitmap.FromImage(view.Snapshot);
            // Any pixel that is not fully transparent counts as painted.
            return bitmap.Pixels.Any(p => p.Alpha != 0);
        });

        [Fact]
        public void TheMenuListsTheSitesPicksASiteOrOneOfItsDrawingsAndTheLastSiteAgainAtTheNextStart()
        {
            // The root of the site view model's context is taken as the main view model; 'as'
            // gives null if it is another type.
            var menu = OpenSite("anna", "anna1234", 1).Ctx.Root as MainViewModel;
            try
            {
                // Opens the flyout, so the menu's labels pass the visibility walk in Showing.
                Phone.Invoke(() => Main.IsPresented = true);
                Assert.True(Showing("Storgatan 12") && Showing("1 alarm, 1 fault") && Showing("Summer house") && Showing("OK"));
                // A site's drawings stay hidden until its chevron is tapped.
                Assert.False(Showing("Ground floor"));
                TapChevron("Storgatan 12");
                Assert.True(Showing("Ground floor") && Showing("Basement") && Showing("Yard"));
                // Opens the nested drawings, so the next tap can reach "Kitchen".
                TapChevron("Ground floor");
                TapInMenu("Kitchen");
                App.WaitFor(() => menu.CurrentSiteViewModel.CurrentDrawing.Name == "Kitchen", "the kitchen drawing");
                // Picking a drawing closes the menu.
                Assert.False(Phone.Invoke(() => Main.IsPresented));
                // The indicator names the drawing path, parent first.
                Assert.Equal("(Ground floor, Kitchen)", Phone.Invoke(() => menu.CurrentSiteViewModel.CurrentDrawingIndicatorString));

                TapSite("Summer house");
                // Waits until both the view model's site and the page title have switched to the
                // second site.
                App.WaitFor(() => menu.CurrentSiteViewModel.Site.ID == 2 && App.Shown<SiteView>()?.Title == "Summer house", "the summer house");
                App.WaitFor(() => menu.CurrentSiteViewModel.Site.History.Any() && !menu.CurrentSiteViewModel.Site.UpdateSemaphore.IsBusy, "its data");
                // Started again, the app signs anna in and shows the site she had last.
                Phone.Restart();
                // After a restart the main view is a new instance, so it is looked up again until
                // its site has history.
                App.WaitFor(() => App.Shown<MainView>() is MainView again && Vm<MainViewModel>(again).CurrentSiteViewModel?.Site.History.Any() == true, "the last site");
                Assert.Equal("Summer house", Phone.Invoke(() => Vm<MainViewModel>(Main).CurrentSiteViewModel.Site.Name));
            }
            finally
            {
                // Sets the last-site preference back to site 1, also when an assertion fails,
                // because this test leaves the second site as the last one shown.
                Xamarin.Essentials.Preferences.Set("last_site_id", 1);
            }
        }

        [Fact]
        public void AGuestSiteIsListedUnderGuestSites()
        {
            var menu = Vm<MainViewModel>(SignIn("gustav", "gustav1234"));
            App.WaitFor(() => menu.CurrentSiteViewModel != null, "a site");
            // The guest user owns no site, and exactly one site is shared with them.
            Assert.Empty(Phone.Invoke(() => menu.OwnedSites));
            Assert.Equal("Storgatan 12", Phone.Invoke(() => menu.GuestSites.Single().Site.Name));
            Phone.Invoke(() => Main.IsPresented = true);
            Assert.True(Showing("Guest sites"));
            // With no owned sites, the owned-sites heading is not visible.
            Assert.False(Showing("Sites"));
        }

        [Fact]
        public void AUserWithoutSitesGetsTheWelcomePageAndBackTwiceQuits()
        {
            // The account is created with no site, under the store lock.
            App.Boot();
            lock (App.Store.Sync)
                App.Store.CreateAccount("newcomer", "newcomer@example.com", "", "newcomer1", "en");
            SignIn("newcomer", "newcomer1");
            App.WaitForPage<WelcomePage>();
            Assert.All(new[] { "Create site", "Join site", "User settings" }, title => Assert.NotNull(App.Row(title)));
            // The first back press shows a toast and does not quit.
            Toast(Phone.Back, "Press back again to quit");
            Assert.NotNull(Phone.TopActivity);
            // A 600 ms pause between the presses; the test expects the second press to quit even
            // after it.
            System.Threading.Thread.Sleep(600);
            Phone.Back();
            App.WaitFor(() => Phone.TopActivity == null, "the app to quit");
            // Started again, the app signs the stored user in; the next test starts from the login screen.
            Phone.Restart();
            App.WaitForPage<WelcomePage>();
            // Signs out, because the restart signed the stored user in again.
            App.SignedOut();
        }

        [Fact]
        public void EachTabShowsItsPageAndTheToolbarOpensAddressesHistoryAndAlarmActions()
        {
            var svm = OpenSite("anna", "anna1234", 1);
            var site = App.Shown<SiteView>();
            // Each tab with its page type and the binding context it must have; Water and Energy
            // bind to the site view model itself.
            foreach (var (tab, page, vm) in new (string, Type, object)[] {
                ("Climate", typeof(Climate), svm.Climate), ("Water", typeof(Water), svm), ("Energy", typeof(Energy), svm), ("Overview", typeof(Overview), svm.Overview) })
            {
                App.TapText(tab);
                // The tuple compares the selected page's type and its context in one assertion.
                Assert.Equal((page, vm), Phone.Invoke(() => (site.SelectedPage.GetType(), site.SelectedPage.BindingContext)));
                // A height above zero shows that the page was laid out, not merely selected.
                Assert.True(Phone.Invoke(() => site.SelectedPage.IsVisible && site.SelectedPage.Height > 0));
            }
            // The swipe recognizer sits on the parent of the pages.
            var swipe = Phone.Invoke(() => site.Pages[0].Parent as View);
            // Starting from Overview, the last tab in the loop, a right swipe selects Energy and a
            // left swipe comes back to Overview.
            Phone.Invoke(() => swipe.GestureRecognizers.OfType<SwipeGestureRecognizer>().Single().SendSwiped(swipe, SwipeDirection.Right));
            Assert.IsType<Energy>(Phone.Invoke(() => site.SelectedPage));
            Phone.Invoke(() => swipe.GestureRecognizers.OfType<SwipeGestureRecognizer>().Single().SendSwiped(swipe, SwipeDirection.Left));
            Assert.IsType<Overview>(Phone.Invoke(() => site.SelectedPage));

            foreach (var (command, page, vm) in new (string, Type, object)[] {
                ("ShowAddresses", typeof(SiteAddressView), svm.Addresses), ("ShowHistory", typeof(SiteHistoryView), svm.History), ("ShowActions", typeof(ActionListView), svm.Actions) })
            {
                App.TapToolbar(command);
                App.WaitFor(() => App.Page.GetType() == page, page.Name);
                // The page binds to the very instance the site view model holds, not to a copy.
                Assert.Same(vm, Vm<object>(App.Page));
                Phone.Back();
                // Back returns to the same SiteView instance the test started from.
                App.WaitFor(() => App.Page == site, "the site view again");
            }
        }

        [Fact]
        public void TheOverviewSummarisesTheSiteShowsItOnAMapAndOpensATappedZone()
        {
            var svm = OpenSite("tech", "tech1234", 1);
            var overview = svm.Overview;
            // The overview's status is filled in after load, so the test waits for it.
            App.WaitFor(() => overview.SiteStatus == "Alarm", "the site's alarm status");
            Assert.True(Showing("1 alarm") && Showing("1 fault"));
            // Two summary items, each counted once.
            Assert.Equal(new[] { 1, 1 }, Phone.Invoke(() => overview.AlarmSummaryItems.Select(i => i.Count)));
            Assert.All(Phone.Invoke(() => overview.AlarmSummaryItems.Select(i => i.Name).ToList()), name => Assert.True(Showing(name)));
            // A staff user is asked for no position and no alarm notification where the site has both.
            Assert.False(Phone.Invoke(() => overview.ShowSiteSelectionError || overview.ShowAlarmNotificationError));

            App.TapText("Location");
            var map = Phone.Invoke(() => App.Page.Descendants().OfType<Xamarin.Forms.Maps.Map>().Single());
            // The map is centred on the site's stored position.
            Assert.Equal((59.3326, 18.0649), Phone.Invoke(() => (map.VisibleRegion.Center.Latitude, map.VisibleRegion.Center.Longitude)));

            // The tap goes to the grandparent of the zone's label, which is the view that takes
            // the tap.
            TapView(() => App.Page.Descendants().OfType<Label>().First(l => l.Text == "Apartment").Parent.Parent as View);
            Assert.Equal("X2.VIRTUAL.AREA.1.1", Vm<AddressViewModel>(App.WaitForPage<AddressView>()).Address.ID);
            Phone.Back();

            // A touch on the 30 days' alarm chart picks the address, and its button opens it.
            var site = App.WaitForPage<SiteView>();
            var chart = Phone.Invoke(() => site.FindByName<Overview>("overviewPage").FindByName<Plots.DonutChart>("alarmChart"));
            // Touches the chart 2 px further to the right each time until it reports a selection
            // or the snapshot's width is reached. Each press and release pair uses a new pointer
            // id: x = 1 with id 1, x = 3 with id 2, and so on.
            for (int x = 1, id = 1; !Phone.Invoke(() => chart.HasSelection) && x < chart.Snapshot.Width; x += 2, id++)
                foreach (var action in new[] { SKTouchAction.Pressed, SKTouchAction.Released })
                    Phone.Invoke(() => ((ISKCanvasViewController)chart).OnTouch(new SKTouchEventArgs(id, action, new SKPoint(x, chart.Snapshot.Height / 2))));
            // Clicks the first Button after the chart in the chart's parent stack; SkipWhile drops
            // the views before the chart.
            Phone.Invoke(() => ((IButtonController)((StackLayout)chart.Parent).Children.SkipWhile(v => v != chart).OfType<Button>().First()).SendClicked());
            Assert.Equal("Kitchen smoke", Vm<AddressViewModel>(App.WaitForPage<AddressView>()).Address.Name);
        }

        [Fact]
        public void AStaffUserSetsThePositionAndAnAlarmNotificationOfASiteThatHasNeither()
        {
            // A new site with no door logs, so both prompts appear.
            int id = NewCustomerSite("siteowner", 0);
            var overview = OpenSite("siteowner", "siteowner1234", id).Overview;
            App.WaitFor(() => overview.ShowSiteSelectionError && overview.ShowAlarmNotificationError, "both prompts");

            App.Tap("SetSitePosition");
            var pick = App.WaitForPage<Views.Settings.SelectCoordinatesView>();
            App.WaitFor(() => pick.Descendants().OfType<Xamarin.Forms.Maps.Map>().Any(), "the map");
            Phone.Invoke(() => pick.FindByName<Entry>("SearchText").Text = "Uppsala");
            App.Tap("AddressSearch");
            // The geocoded search moves the picked point; a latitude above 59.8 shows the search
            // result was taken.
            App.WaitFor(() => Vm<ViewModels.Settings.SelectCoordinatesViewModel>(pick).LatLngValue.Latitude > 59.8, "the map at Uppsala");
            App.Tap("SaveCoordinates");
            App.WaitFor(() => App.Page is SiteView && !overview.ShowSiteSelectionError, "the site view with a position");
            lock (App.Store.Sync)
                Assert.StartsWith("59.8586,17.6389", App.Store.FindSite(id).Coordinates);

            App.Tap("SetAlarmNotification");
            var action = App.WaitForPage<AlarmActionView>();
            // The alarm-action page belongs to the new site.
            Assert.Equal(id, Vm<AlarmActionViewModel>(action).Parent.Site.ID);
        }

        [Fact]
        public void ClimateShowsTheCurrentDrawingsMeansDistributionsExtremesAndWeekAndItsPlotsPaint()
        {
            var svm = OpenSite("anna", "anna1234", 1);
            var climate = svm.Climate;
            App.TapText("Climate");
            var page = Phone.Invoke(() => App.Shown<SiteView>().SelectedPage);
            var plots = Phone.Invoke(() => page.Descendants().OfType<Plots.PlotBase>().ToList());
            // The Climate page holds seven plots.
            Assert.Equal(7, plots.Count);
            // Waits until every plot has a snapshot, i.e. has painted at least once.
            App.WaitFor(() => plots.All(p => p.Snapshot != null), "the plots");
            Assert.All(plots, p => Assert.True(Painted(p), p.GetType().Name));
            Assert.Equal(("Kitchen smoke", "Yard climate"), Phone.Invoke(() => (climate.WarmestItems[0].Name, climate.ColdestItems[0].Name)));
            // The gauge's temperature matches the view model's mean, compared as float?.
            Assert.Equal((float?)climate.MeanTemperature, Phone.Invoke(() => page.Descendants().OfType<Plots.ClimateGauge>().First().Temperature));
            Assert.All(Phone.Invoke(() => page.Descendants().OfType<Plots.ClimateChart>().Single().TempSeries.ToList()), s => Assert.NotEmpty(s.DataPoints));
            // The 7-day chart's lines cross its middle third in the theme's temperature and humidity colours. Where they meet, the
            // line drawn last covers the other, so each colour is looked for in three columns.
            var sevenDays = Phone.Invoke(() => page.Descendants().OfType<Plots.ClimateChart>().Single());
            var middle = Phone.Invoke(() =>
            {
                using var bitmap = SKBitmap.FromImage(sevenDays.Snapshot);
                // Takes the whole pixel columns at 2/6, 3/6 and 4/6 of the width and keeps the
                // pixels more than half opaque. For a 600 px wide chart that is columns 200, 300
                // and 400.
                return new[] { 2, 3, 4 }.SelectMany(column => Enumerable.Range(0, bitmap.Height).Select(y => bitmap.GetPixel(bitmap.Width * column / 6, y))).Where(p => p.Alpha > 128).ToList();
            });
            // Color channels run from 0 to 1, so they are scaled by 255. Each theme colour must
            // match some kept pixel within 8 in each channel.
            Assert.All(Phone.Invoke(() => new[] { "TemperatureColor", "HumidityColor" }.Select(key => Application.Current.Resources.TryGetValue(key, out var color) ? (Color)color : default).ToList()), color => Assert.Contains(middle, p =>
                Math.Abs(p.Red - color.R * 255) < 8 && Math.Abs(p.Green - color.G * 255) < 8 && Math.Abs(p.Blue - color.B * 255) < 8));
            // The labels of the last SfChart's series, with null labels dropped.
            var week = Phone.Invoke(() => page.Descendants().OfType<Syncfusion.SfChart.XForms.SfChart>().Last().Series.Select(s => s.Label).Where(l => l != null).ToList());
            Assert.Contains("Basement (Temperature)", week);

            // A tap on a bar of the temperature distribution lists the addresses counted in it.
            var histogram = Phone.Invoke(() => page.Descendants().OfType<ClimateHistogram>().First());
            var chart = Phone.Invoke(() => histogram.Descendants().OfType<Plots.HistogramChart>().Single());
            var list = Phone.Invoke(() => histogram.Descendants().OfType<ListView>().Single());
            // Presses at y = 50, 2 px further to the right each time with a new id, until the
            // address list appears.
            for (int x = 1, id = 1; !Phone.Invoke(() => list.IsVisible) && x < chart.Snapshot.Width; x += 2, id++)
                Phone.Invoke(() => ((ISKCanvasViewController)chart).OnTouch(new SKTouchEventArgs(id, SKTouchAction.Pressed, new SKPoint(x, 50))));
            var listed = Phone.Invoke(() => list.ItemsSource.Cast<SiteClimateViewModel.HistogramItem>().ToList());
            Assert.NotEmpty(listed);
            // All listed items share the first item's bin, so they come from one bar.
            Assert.All(listed, item => Assert.Equal(listed[0].BinIndex, item.BinIndex));
            // The list replaces the chart while it is shown.
            Assert.False(Phone.Invoke(() => chart.IsVisible));
            // Tapping the label with that glyph hides the list and brings the chart back.
            TapView(() => histogram.Descendants().OfType<Label>().First(l => l.Text == "\uf053"));
            Assert.True(Phone.Invoke(() => chart.IsVisible && !list.IsVisible));

            Phone.Invoke(() => Main.IsPresented = true);
            TapChevron("Storgatan 12");
            TapInMenu("Basement");
            // Picking the basement drawing narrows the climate data to that drawing.
            App.WaitFor(() => climate.WarmestItems.Length == 2, "the basement's climate");
            Assert.Equal(new[] { "Basement water", "Yard climate" }, Phone.Invoke(() => climate.WarmestItems.Select(i => i.Name)));
            // With one temperature address in the basement, the mean equals that address's
            // reading.
            Assert.Equal(Phone.Invoke(() => Model.AddressValues.ExtractNumericTemperature(svm.Site.Addresses.Single(a => a.Name == "Basement water"))), Phone.Invoke(() => climate.MeanTemperature));
        }

        [Fact]
        public void TheAddressListWalksTheDrawingTreeSyncsFiltersSearchesAndOpensAnAddress()
        {
            var svm = OpenSite("anna", "anna1234", 1);
            var list = svm.Addresses;
            // Only visible items count, sorted by name, so neither group order nor item order
            // matters.
            string[] Listed() => Phone.Invoke(() => list.GroupedAddresses.SelectMany(g => g).Where(i => i.IsVisible).Select(i => i.Address.Name).OrderBy(n => n).ToArray());
            App.TapToolbar("ShowAddresses");
            App.WaitForPage<SiteAddressView>();
            Assert.Equal(new[] { "Apartment", "Gateway", "Storage" }, Listed());
            // Waits for the group heading with its count.
            App.WaitFor(() => Showing("Areas (2/2)"), "the grouped rows");
            // Sync with no drawing picked shows a toast.
            Toast(() => App.TapToolbar("SyncSensors"), "Select a drawing to synchronize.");

            App.TapText("Basement");
            App.WaitFor(() => Listed().SequenceEqual(new[] { "Basement water", "Storage door" }), "the basement's addresses");
            // The drawing parents run from the root down to the current drawing.
            Assert.Equal(new[] { "Storgatan 12", "Basement" }, Phone.Invoke(() => list.DrawingParents.Select(d => d.Name)));
            // Back moves up to the root drawing but stays on the address page.
            Phone.Back();
            App.WaitFor(() => !Phone.Invoke(() => list.CurrentSensorDrawing.HasParent), "the root drawing");
            Assert.IsType<SiteAddressView>(App.Page);

            // Synchronising takes the drawing picked in the menu.
            Phone.Invoke(() => Main.IsPresented = true);
            TapChevron("Storgatan 12");
            TapInMenu("Basement");
            // Sync takes the drawing picked in the menu, here the basement with two detectors.
            Toast(() => App.TapToolbar("SyncSensors"), "2 detectors synchronized.");

            App.TapToolbar("ToggleSensorView");
            // Toggling the sensor view lists all 11 addresses.
            Assert.Equal(11, Listed().Length);
            App.TapToolbar("ToggleFilterActive");
            Assert.Equal(new[] { "Apartment", "Basement water", "Kitchen smoke", "Storage" }, Listed());
            // The second toggle turns the filter off again before the search.
            App.TapToolbar("ToggleFilterActive");
            // The leading space and the upper case still match names containing "door".
            App.Type("SearchText", " DOOR");
            Assert.Equal(new[] { "Front door", "Storage door" }, Listed());
            App.WaitFor(() => Showing("Front door"), "the front door's row");
            // The row is the parent of the name label.
            TapView(() => App.Page.Descendants().OfType<Label>().First(l => l.Text == "Front door").Parent as View);
            Assert.Equal("X2.LORA.70B3D5E75E00A103", Vm<AddressViewModel>(App.WaitForPage<AddressView>()).Address.ID);
        }

        [Fact]
        public void TheHistoryPagesThroughTheSiteLogFiltersServiceEntriesSearchesAndOpensAnEntrysAddress()
        {
            int id = NewCustomerSite("historian", 150);
            var history = OpenSite("historian", "historian1234", id).History;
            HistoryItem[] Items() => Phone.Invoke(() => history.GroupedHistory.SelectMany(g => g).ToArray());
            string[] Visible() => Phone.Invoke(() => Items().Where(i => i.IsVisible).Select(i => i.Entry.Info).ToArray());
            Views.Parts.LogEntryView[] Rows() => Phone.Invoke(() => App.Page.Descendants().OfType<Views.Parts.LogEntryView>().ToArray());
            App.TapToolbar("ShowHistory");
            App.WaitForPage<SiteHistoryView>();
            // The first page holds 100 of the 151 entries, over two pages in all.
            App.WaitFor(() => Items().Length == 100 && history.MaxPage == 2, "the first page");
            // 99 of the 100 are visible because the service entry is hidden while the filter is
            // on.
            Assert.Equal(99, Visible().Length);
            App.TapToolbar("ToggleFilter");
            Assert.Equal(100, Visible().Length);
            // The search matches despite the trailing space and the case.
            App.Type("SearchText", "Booked ");
            Assert.Equal(new[] { "Service visit booked" }, Visible());
            App.Type("SearchText", "");

            // The next page: its 51 older entries are what the list shows, not the first page still being built.
            var firstPageOldest = Phone.Invoke(() => Items().Min(i => i.Entry.DateTime));
            // The pager's last button turns to the next page.
            Phone.Invoke(() => ((IButtonController)App.Page.Descendants().OfType<Controls.Pager>().First().Descendants().OfType<Button>().Last()).SendClicked());
            // Waits until the items and the rows both number 51 and every row is bound to one of
            // the new items.
            App.WaitFor(() => Items().Length == 51 && Rows().Length == 51 && Rows().All(r => Items().Contains(r.BindingContext)), "the second page's rows");
            Assert.All(Items(), i => Assert.True(i.Entry.DateTime < firstPageOldest));
            // A second check after 300 ms: the rows must still belong to the second page, so a
            // late rebuild of the first page has not replaced them.
            System.Threading.Thread.Sleep(300);
            Assert.All(Rows(), r => Assert.Contains(r.BindingContext, Items()));

            TapView(() => Rows().First());
            Assert.Equal("Cellar door", Vm<AddressViewModel>(App.WaitForPage<AddressView>()).Address.Name);

            // Site 1's alarm and fault made the e-mail and SMS of its alarm actions: hidden until the filter is off.
            history = OpenSite("anna", "anna1234", 1).History;
            App.TapToolbar("ShowHistory");
            App.WaitFor(() => App.Page is SiteHistoryView && Items().Count(i => i.IsServiceEntry) == 2, "site 1's service entries");
            // Order sorts the texts, so the assertion does not depend on log order.
            string[] Service() => Phone.Invoke(() => Items().Where(i => i.IsServiceEntry && i.IsVisible).Select(i => i.Entry.Info).Order().ToArray());
            // The service entries are hidden while the filter is on.
            Assert.Empty(Service());
            App.TapToolbar("ToggleFilter");
            Assert.Equal(new[] { "+46701234567", "anna@example.com" }, Service());

            // A rebuild that a change of the same groups overtakes publishes nothing: the list shows the changed groups.
            var groups = new System.Collections.ObjectModel.ObservableCollection<object[]> { Enumerable.Range(0, 50).Cast<object>().ToArray() };
            var list = Phone.Invoke(() => new Controls.StackGroupedListView { ItemTemplate = new DataTemplate(() => new Label()) });
            // Sets the source, starts a rebuild, then replaces group 0 with one item before the
            // rebuild can finish.
            App.Run(() => { list.ItemSource = groups; var older = list.RecreateChildren(); groups[0] = new object[] { 1 }; return older; });
            App.WaitFor(() => Phone.Invoke(() => list.Content) is StackLayout, "the rebuilt list");
            // Two children after the rebuild fit the one-item group that replaced it, not the
            // first group's 50 items.
            Assert.Equal(2, Phone.Invoke(() => ((StackLayout)list.Content).Children.Count));
        }
    }
}
