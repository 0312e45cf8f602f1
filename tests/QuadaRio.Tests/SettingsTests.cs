/*
 * Exercises the app's settings screens end to end against the in-process cloud. Each test signs in
 * through App, opens settings from the flyout menu and drives rows, prompts, dialog pages and
 * toolbar items, then checks the result both on screen and in the cloud Store. The helpers come in
 * layers: NewUser seeds the Store, OpenSettings signs in and waits for the page's loads, and
 * OpenSiteList and OpenSiteSettings build on it. Store lookups and changes take its Sync lock
 * because the running cloud serves the app from the same objects. Tests share one booted phone,
 * and SignIn first signs out whoever an earlier test left signed in.
 */
using System.Linq;
using Android.Host;
using QuadaRio.Resources;
using QuadaRio.Views.Settings;
using Xamarin.Forms;
using Xunit;

namespace QuadaRio.Tests
{
    /// <summary>
    /// Accounts made through NewUser carry a different name in each test, so a test's changes to
    /// its own account and site touch no other test's data.
    /// </summary>
    public class SettingsTests
    {
        // Signs in, waits for the site page, then opens the settings page from the menu.
        static SettingsView OpenSettings(string user, string password)
        {
            // SignIn goes through SignedOut first, so the settings opened below belong to this
            // account and not to one left by an earlier test.
            App.SignIn(user, password);
            // With a site of its own the account lands on the site page after login; the flyout is
            // opened only once that page shows.
            App.WaitForPage<Views.Site.SiteView>();
            // The page loads the user's sites, customer sites and a customer admin's own customer, one
            // after the other; the user's updates turn away one started while another runs.
            var me = Phone.Invoke(() => QuadaRio.App.Current.Context.User);
            // Counts finished loads; it starts at zero before the page is opened so none is
            // missed.
            int loaded = 0;
            // Adds one each time the semaphore raises IsFree while it is free, which is each time
            // a load releases it; going busy adds nothing. For a plain user the two loads take it
            // to 1, then 2.
            System.ComponentModel.PropertyChangedEventHandler count = (_, e) => loaded += e.PropertyName == "IsFree" && me.UpdateSemaphore.IsFree ? 1 : 0;
            // Subscribed before the tap, so releases by the loads the page starts are counted from
            // the first one.
            Phone.Invoke(() => me.UpdateSemaphore.PropertyChanged += count);
            // Opens the flyout by setting IsPresented; TapText only sees the flyout's labels while
            // it is presented.
            Phone.Invoke(() => ((FlyoutPage)Screen.Application.MainPage).IsPresented = true);
            App.TapText(I18n.Settings);
            var page = App.WaitForPage<SettingsView>();
            // A customer admin's page makes three loads and anyone else's two; returning earlier
            // could let a test's tap start an update that a still-running load turns away.
            App.WaitFor(() => loaded == (me.HasRight(API.Right.CUSTOMER_ADMIN) ? 3 : 2), "the settings loaded");
            // Removed so handlers from earlier calls don't stay attached to the user object.
            Phone.Invoke(() => me.UpdateSemaphore.PropertyChanged -= count);
            return page;
        }

        // A new account of the cloud with one site of its own (so the app opens at the site page);
        // gives the password.
        static string NewUser(string name, params string[] rights)
        {
            // App.Store reads the cloud, which exists only after Boot.
            App.Boot();
            // The account, its rights and its site are made under the Store's Sync lock, shared
            // with the running cloud.
            lock (App.Store.Sync)
            {
                // The e-mail and password are built from the name, with locale "en";
                // NewUser("nils") gives the password nils-pw.
                App.Store.CreateAccount(name, name + "@example.com", "", name + "-pw", "en");
                // Rights are added after creation by finding the user again; with no rights given
                // the account is a plain user.
                App.Store.FindUser(name).Rights.AddRange(rights);
                // The site named "<name> home" makes the app open at the site page, which
                // OpenSettings waits for; later helpers look the site up by this name.
                App.Store.CreateSite(App.Store.FindUser(name), name + " home", "", "");
            }
            // The password is rebuilt from the name the same way, so callers pass NewUser(...)
            // straight into OpenSettings; the account exists before the sign-in because arguments
            // are evaluated first.
            return name + "-pw";
        }

        /// <summary>
        /// Returns the cloud's user object, or null once the account is gone, as the delete test
        /// expects; tests read its fields later to see the app's changes.
        /// </summary>
        static CloudServer.State.User Cloud(string name)
        {
            lock (App.Store.Sync)
                return App.Store.FindUser(name);
        }

        // Taps a row that asks for a text and answers the prompt with it.
        static void Enter(string row, string text)
        {
            // TapText waits until the row's label shows; the prompt, titled like the row, is then
            // answered with OK and the text.
            App.TapText(row);
            App.WaitForDialog(row).Answer(I18n.OK, text);
        }

        // Enters the text and waits until the row shows it (its change is saved).
        static void Set(string row, string text)
        {
            Enter(row, text);
            // Waiting on the row's own Text shows that the value came back to the screen, not only
            // that the prompt closed.
            App.WaitFor(() => App.Row(row).Text == text, $"{row} set to {text}");
        }

        /// <summary>
        /// Like Enter, but the row opens a list of options and the option picked is the answer.
        /// </summary>
        static void Pick(string row, string option)
        {
            App.TapText(row);
            App.WaitForDialog(row).Answer(option);
        }

        // Types into the only entry of a dialog page, if text is given, and taps its button.
        static void AnswerDialogPage(string text, string button) => Phone.Invoke(() =>
        {
            // A null text only taps the button; Single fails if the page has no entry or more than
            // one.
            if (text != null)
                App.Page.Descendants().OfType<Entry>().Single().Text = text;
            ((IButtonController)App.Page.Descendants().OfType<Button>().First(b => b.Text == button)).SendClicked();
        });

        /// <summary>
        /// A row that isn't found counts as hidden, since null?.IsVisible gives null and not true.
        /// </summary>
        static bool Shows(string title) => Phone.Invoke(() => App.Row(title)?.IsVisible == true);

        [Fact]
        public void TheSettingsPageShowsTheRowsOfTheUsersRightsAndAboutOpensItsLinks()
        {
            // A seeded account without customer rights: the user's and site rows show while the
            // customer rows stay hidden.
            var page = OpenSettings("anna", "anna1234");
            // The view model is read once; its alarm list's site load is watched below before the
            // row is opened.
            var settings = (ViewModels.Settings.SettingsViewModel)Phone.Invoke(() => page.BindingContext);
            // Each title is passed as the message, so a failing assertion names the missing row.
            Assert.All(new[] { I18n.UserSettings, I18n.ActionAlarmSettings, I18n.SiteCurrent, I18n.Sites, I18n.SiteJoin, I18n.About }, t => Assert.True(Shows(t), t));
            Assert.False(Shows(I18n.CustomerOwn));
            Assert.False(Shows(I18n.Customers));

            // Opened once their list has loaded, as a user would see it.
            App.WaitFor(() => !settings.ActionListVm.Site.UpdateActionsAndReceivers.IsExecuting, "the alarm settings loaded");
            App.TapText(I18n.ActionAlarmSettings);
            App.WaitForPage<Views.Site.ActionListView>();
            // Back returns to the settings page so About can be tapped next.
            Phone.Back();
            App.TapText(I18n.About);
            var about = App.WaitForPage<Views.AboutPage>();
            // The about page must show the app's version string among its labels.
            Assert.Contains(Phone.Invoke(() => about.Descendants().OfType<Label>().Select(l => l.Text).ToList()), t => t == QuadaRio.App.VersionString);
            // Tapping the support label goes through the launcher, whose opened URIs the test
            // reads back with the subject added.
            App.TapText("support@examplecompany.example");
            Assert.Contains("mailto:support@examplecompany.example?subject=TALMENEX+App+Support", Xamarin.Essentials.Launcher.OpenedUris);

            // A second seeded account with customer rights; OpenSettings signs the first one out.
            OpenSettings("tech", "tech1234");
            // The customer rows come after the extra load, so they are waited for rather than
            // asserted at once.
            App.WaitFor(() => Shows(I18n.CustomerOwn) && Shows(I18n.Customers), "the customer rows");
            App.WaitFor(() => App.Row(I18n.CustomerOwn).Text == "Brf Storgatan", "tech's own customer");
        }

        [Fact]
        public void UserSettingsChangeEmailAndSmsOnlyToValidValues()
        {
            // A fresh account, so the changed e-mail and number don't carry into other tests.
            OpenSettings("ulla", NewUser("ulla"));
            App.TapText(I18n.UserSettings);
            App.WaitForPage<Views.Settings.User.UserSettingsView>();

            // A value without an at sign is refused: the app opens a second prompt titled
            // EmailAddress, which the test cancels.
            Enter(I18n.Email, "ulla.example.com");
            App.WaitForDialog(I18n.EmailAddress).Answer(I18n.Cancel);
            // The valid address must reach the cloud; Cloud looks the user up again under the lock
            // on each poll.
            Enter(I18n.Email, "ulla@new.example");
            App.WaitFor(() => Cloud("ulla").Email == "ulla@new.example", "the new e-mail in the cloud");

            // Letters in the number give the InvalidSMS message in a dialog titled SMS, and that
            // dialog is then cancelled.
            Enter(I18n.PhoneNumber, "12ab");
            Assert.Equal(I18n.InvalidSMS, App.WaitForDialog(I18n.SMS).Message);
            App.WaitForDialog(I18n.SMS).Answer(I18n.Cancel);
            // The number is checked both in the cloud and back on the row.
            Enter(I18n.PhoneNumber, "+46705550101");
            App.WaitFor(() => Cloud("ulla").Sms == "+46705550101" && App.Row(I18n.PhoneNumber).Text == "+46705550101", "the new number");
        }

        [Fact]
        public void ChangingThePasswordSignsOutAndTheNewOneSignsIn()
        {
            OpenSettings("pelle", NewUser("pelle"));
            App.TapText(I18n.UserSettings);
            App.TapText(I18n.Password);
            var page = App.WaitForPage<Views.Settings.User.ChangePasswordPage>();
            // The current password is the one NewUser made; the two new ones differ on purpose.
            App.Type("CurrentPassword", "pelle-pw");
            App.Type("NewPassword", "secret99");
            App.Type("NewPassword2", "secret98");
            App.Tap("Confirm");
            // A mismatch keeps the page open with ErrorMessage set and opens no dialog.
            Assert.Equal(I18n.PasswordMismatch, Phone.Invoke(() => ((QuadaRio.Settings.ChangePasswordViewModel)page.BindingContext).ErrorMessage));

            // Only the repeat is retyped; the other fields keep their text.
            App.Type("NewPassword2", "secret99");
            App.Tap("Confirm");
            // After OK on the notice the app signs out to the login page.
            App.WaitForDialog(I18n.PasswordChange).Answer(I18n.OK);
            App.WaitForPage<Views.BeforeLogin.LoginView>();
            // The cloud holds the new password as typed, and signing in with it must reach the
            // main page.
            Assert.Equal("secret99", Cloud("pelle").Password);
            App.SignIn("pelle", "secret99");
        }

        [Fact]
        public void ThemeAndLanguageSwitchAndAreKept()
        {
            OpenSettings("tove", NewUser("tove"));
            App.TapText(I18n.UserSettings);
            var page = App.WaitForPage<Views.Settings.User.UserSettingsView>();
            // The page color before the change; restoring the light theme must bring back this
            // exact value.
            var light = Phone.Invoke(() => page.BackgroundColor);
            Pick(I18n.Theme, I18n.Theme_Dark);
            // Dark is checked on the app, on the page color, in the stored "theme" preference and
            // in the row's text.
            App.WaitFor(() => QuadaRio.App.Current.AppTheme == QuadaRio.App.Theme.Dark, "the dark theme");
            Assert.NotEqual(light, Phone.Invoke(() => page.BackgroundColor));
            Assert.Equal("dark", Xamarin.Essentials.Preferences.Get("theme", null));
            Assert.Equal(I18n.Theme_Dark, Phone.Invoke(() => App.Row(I18n.Theme).Text));
            Pick(I18n.Theme, I18n.Theme_Light);
            // Light again, checked against the exact color recorded before.
            App.WaitFor(() => page.BackgroundColor == light, "the light theme again");

            // The Swedish culture, used to look up the texts the app should show after the switch.
            var sv = System.Globalization.CultureInfo.GetCultureInfo("sv");
            // Picking Svenska changes the account's locale in the cloud as well as in the app.
            Pick(I18n.Language, "Svenska");
            App.WaitFor(() => Cloud("tove").Locale == "sv", "the locale in the cloud");
            // The checks run in try so that the finally below switches the language back even when
            // one of them fails.
            try
            {
                // Guard: if the Swedish text equaled the invariant one, the title check would pass
                // without any switch.
                Assert.NotEqual(I18n.ResourceManager.GetString("UserSettings", System.Globalization.CultureInfo.InvariantCulture), I18n.ResourceManager.GetString("UserSettings", sv));
                Assert.Equal(I18n.ResourceManager.GetString("UserSettings", sv), Phone.Invoke(() => page.Title));
                // The theme row is found by its Swedish title, which shows the rows were rebuilt
                // in the new language.
                Assert.NotNull(App.Row(I18n.ResourceManager.GetString("Theme", sv)));
                Assert.Equal("sv", Xamarin.Essentials.Preferences.Get("lang", null));
            }
            finally
            {
                // The row's title is Swedish now, so it is looked up in that culture to pick
                // System again.
                Pick(I18n.ResourceManager.GetString("Language", sv), "System");
            }
            // After System the title matches the default resource text again.
            App.WaitFor(() => Phone.Invoke(() => page.Title) == I18n.UserSettings, "the system language again");
        }

        [Fact]
        public void DeletingTheAccountNeedsTheRightPassword()
        {
            OpenSettings("dora", NewUser("dora"));
            App.TapText(I18n.UserSettings);
            // Deleting the account asks for the password on a dialog page.
            App.TapText(I18n.AccountDelete);
            App.WaitForPage<Views.Settings.User.PasswordDialog>();
            // A wrong password gives AccountDeleteNoMatch, and the account stays in the cloud.
            AnswerDialogPage("wrong", I18n.Delete);
            Assert.Equal(I18n.AccountDeleteNoMatch, App.WaitForDialog(I18n.AccountDelete).Message);
            App.WaitForDialog(I18n.AccountDelete).Answer(I18n.OK);
            Assert.NotNull(Cloud("dora"));

            App.TapText(I18n.AccountDelete);
            App.WaitForPage<Views.Settings.User.PasswordDialog>();
            // The right password deletes: success message, then the login page, then no such user
            // in the cloud.
            AnswerDialogPage("dora-pw", I18n.Delete);
            Assert.Equal(I18n.AccountDeleteSuccess, App.WaitForDialog(I18n.AccountDelete).Message);
            App.WaitForDialog(I18n.AccountDelete).Answer(I18n.OK);
            App.WaitForPage<Views.BeforeLogin.LoginView>();
            Assert.Null(Cloud("dora"));
        }

        /// <summary>
        /// Signs in, opens the site list from settings and returns its view model for checks of
        /// OwnSites and OtherSites.
        /// </summary>
        static ViewModels.Settings.Site.SiteListViewModel OpenSiteList(string user, string password)
        {
            OpenSettings(user, password);
            App.TapText(I18n.Sites);
            var page = App.WaitForPage<Views.Settings.Site.SiteList>();
            return (ViewModels.Settings.Site.SiteListViewModel)Phone.Invoke(() => page.BindingContext);
        }

        /// <summary>
        /// Read through Phone.Invoke, so the names are taken on the main thread.
        /// </summary>
        static string[] Names(System.Collections.Generic.IEnumerable<Model.Site> sites) => Phone.Invoke(() => sites.Select(s => s.Name).ToArray());

        [Fact]
        public void TheSiteListGroupsSearchesAndOpensASitesSettings()
        {
            // The technician account sees one site as its own and another among other sites.
            var list = OpenSiteList("tech", "tech1234");
            App.WaitFor(() => Names(list.OtherSites).SequenceEqual(new[] { "Summer house" }), "tech's other site");
            Assert.Equal(new[] { "Storgatan 12" }, Names(list.OwnSites));

            // For this account both sites are its own.
            list = OpenSiteList("anna", "anna1234");
            App.WaitFor(() => Names(list.OwnSites).SequenceEqual(new[] { "Storgatan 12", "Summer house" }), "anna's sites");
            // An upper-case search still matches, and only the summer site stays; the check runs
            // at once, without a wait.
            App.Type("SearchText", "SUMMER");
            Assert.Equal(new[] { "Summer house" }, Names(list.OwnSites));
            App.TapText("Summer house");
            // The site's settings page shows the site's name as its title.
            App.WaitFor(() => App.Shown<Views.Settings.Site.SiteSettingsView>()?.Title == "Summer house", "the site's settings");
        }

        [Fact]
        public void ANewSiteNeedsANameOfThreeLettersAndOpensItsSettings()
        {
            OpenSiteList("nils", NewUser("nils"));
            App.TapToolbar("NewSite");
            var page = App.WaitForPage<Views.Settings.Site.NewSiteView>();
            var vm = (ViewModels.Settings.Site.NewSiteViewModel)Phone.Invoke(() => page.BindingContext);
            // Two letters padded with spaces keep Save disabled: " ab " has four characters but
            // the spaces don't count toward the three letters.
            Enter(I18n.Name, " ab ");
            Assert.False(vm.Save.CanExecute(null));
            // A real name enables Save; description and location are filled in too.
            Enter(I18n.Name, "Lake cabin");
            Enter(I18n.Description, "By the lake");
            Enter(I18n.Location, "Dalarna");
            App.Tap("Save");
            // Saving opens the new site's settings, and the cloud site carries all three fields
            // with this user among its users.
            App.WaitFor(() => App.Shown<Views.Settings.Site.SiteSettingsView>()?.Title == "Lake cabin", "the new site's settings");
            lock (App.Store.Sync)
                Assert.Contains(App.Store.Sites, s => s.Name == "Lake cabin" && s.Description == "By the lake" && s.Location == "Dalarna" && s.Users.ContainsKey("nils"));
        }

        /// <summary>
        /// The first cloud site with that name, or null when there is none, as after a delete.
        /// </summary>
        static CloudServer.State.Site CloudSite(string name)
        {
            lock (App.Store.Sync)
                return App.Store.Sites.FirstOrDefault(s => s.Name == name);
        }

        // The settings of the user's current site.
        static Views.Settings.Site.SiteSettingsView OpenSiteSettings(string user, string password)
        {
            // Settings are opened first; the current site's loader is taken from the settings view
            // model.
            var settings = OpenSettings(user, password);
            // The page loads the site first; a change made meanwhile would be undone by that load's answer.
            var load = Phone.Invoke(() => ((ViewModels.Settings.SettingsViewModel)settings.BindingContext).SiteListViewModel.CurrentSiteSettings.LoadInfo);
            // loaded becomes true once LoadInfo raises IsExecuting while it is no longer running,
            // that is when the load ends; |= keeps it true afterwards.
            bool loaded = false;
            System.ComponentModel.PropertyChangedEventHandler done = (_, e) => loaded |= e.PropertyName == "IsExecuting" && !load.IsExecuting;
            // Subscribed before the tap, so a load that ends quickly isn't missed.
            Phone.Invoke(() => load.PropertyChanged += done);
            App.TapText(I18n.SiteCurrent);
            var page = App.WaitForPage<Views.Settings.Site.SiteSettingsView>();
            // Tests change rows only after this, so the load's answer can't overwrite their
            // changes.
            App.WaitFor(() => loaded, "the site loaded");
            Phone.Invoke(() => load.PropertyChanged -= done);
            return page;
        }

        [Fact]
        public void SiteSettingsAreSavedTheAddressGeocodedAndRefreshed()
        {
            var page = OpenSiteSettings("sara", NewUser("sara"));
            // The cloud object is kept and its fields are read again in each wait.
            var site = CloudSite("sara home");
            Enter(I18n.Name, "Sara's place");
            App.WaitFor(() => site.Name == "Sara's place" && page.Title == "Sara's place", "the new name");
            Enter(I18n.LocationAddress, "Kungsgatan 1");
            Enter(I18n.LocationCity, "Uppsala");
            // Address and city together are turned into coordinates stored on the site.
            App.WaitFor(() => site.Coordinates == "59.8586,17.6389", "the coordinates of Uppsala");
            // A comma decimal is stored with a point: 19,5 becomes 19.5.
            Enter(I18n.TempSetPoint, "19,5");
            App.WaitFor(() => site.TempSetPoint == "19.5", "the set point");
            Pick(I18n.DefaultGuestAccess, I18n.CONTROL);
            App.WaitFor(() => site.PredefinedAccess == "CONTROL", "the guest access");
            // Tapping the row's label switches SMS to guests on.
            App.TapText(I18n.AllowGuestSMS);
            App.WaitFor(() => site.AllowGuestSms, "SMS to guests");

            // A change made directly in the Store; the LoadInfo toolbar item must bring it to the
            // screen without setting an exception.
            lock (App.Store.Sync)
                site.Description = "Changed elsewhere";
            App.TapToolbar("LoadInfo");
            App.WaitFor(() => App.Row(I18n.Description).Text == "Changed elsewhere", "the refreshed description");
            Assert.Null(Phone.Invoke(() => QuadaRio.App.Current.Context.Exception));

            // A name the cloud refuses shows its error and keeps the saved name.
            Enter(I18n.Name, " ");
            // A blank name sets the context's exception while the title keeps the last saved name.
            App.WaitFor(() => QuadaRio.App.Current.Context.HasException, "the refused name");
            Assert.Equal("Sara's place", Phone.Invoke(() => page.Title));
        }

        [Fact]
        public void CoordinatesArePickedOnTheMapBySearchAndPanning()
        {
            OpenSiteSettings("stig", NewUser("stig", "TECH_STAFF"));
            App.TapText(I18n.Coordinates);
            var page = App.WaitForPage<SelectCoordinatesView>();
            // The map appears after the page, so it is waited for before Single takes it.
            App.WaitFor(() => page.Descendants().OfType<Xamarin.Forms.Maps.Map>().Any(), "the map");
            var map = Phone.Invoke(() => page.Descendants().OfType<Xamarin.Forms.Maps.Map>().Single());
            // The search text is set through the entry's name, not through a binding, and then the
            // search command runs.
            Phone.Invoke(() => page.FindByName<Entry>("SearchText").Text = "Nowhere at all");
            App.Tap("AddressSearch");
            // An unknown place gives LocationNotFound in a dialog titled Search.
            Assert.Equal(I18n.LocationNotFound, App.WaitForDialog(I18n.Search).Message);
            App.WaitForDialog(I18n.Search).Answer(I18n.OK);

            Phone.Invoke(() => page.FindByName<Entry>("SearchText").Text = "Kiruna");
            App.Tap("AddressSearch");
            // Exact equality: the map must be centered on the search result's latitude as given.
            App.WaitFor(() => map.VisibleRegion.Center.Latitude == 67.8558, "the map at Kiruna");
            // Moving the map picks new coordinates; saving stores the visible center, here
            // 67.86,20.23.
            Phone.Invoke(() => map.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(67.86, 20.23), Xamarin.Forms.Maps.Distance.FromKilometers(0.1))));
            App.Tap("SaveCoordinates");
            App.WaitForPage<Views.Settings.Site.SiteSettingsView>();
            App.WaitFor(() => CloudSite("stig home").Coordinates == "67.86,20.23", "the coordinates in the cloud");
        }

        [Fact]
        public void ASiteIsJoinedLeftAndDeletedOnlyWithoutAddresses()
        {
            var password = NewUser("jon", "TECH_STAFF");
            lock (App.Store.Sync)
            {
                // A second site of this account is emptied of users, so it shows among other sites
                // and can be joined.
                App.Store.CreateSite(App.Store.FindUser("jon"), "jon barn", "", "");
                CloudSite("jon barn").Users.Clear();
            }
            var list = OpenSiteList("jon", password);
            App.WaitFor(() => list.OtherSites.Any(), "the barn among other sites");
            App.TapText("jon barn");
            App.WaitFor(() => App.Shown<Views.Settings.Site.SiteSettingsView>()?.Title == "jon barn", "the barn's settings");
            // Not a member yet: Leave is hidden and Join is offered.
            Assert.False(Shows(I18n.SiteLeave));
            App.TapText(I18n.SiteJoin);
            // Join and Leave each ask for OK; membership is checked in the cloud and by which row
            // shows.
            App.WaitForDialog(I18n.SiteJoin).Answer(I18n.OK);
            App.WaitFor(() => CloudSite("jon barn").Users.ContainsKey("jon") && Shows(I18n.SiteLeave) && !Shows(I18n.SiteJoin), "jon in the barn");
            App.TapText(I18n.SiteLeave);
            App.WaitForDialog(I18n.SiteLeave).Answer(I18n.OK);
            App.WaitFor(() => !CloudSite("jon barn").Users.ContainsKey("jon") && Shows(I18n.SiteJoin), "jon out of the barn");

            // With no addresses the site can be deleted; the confirming button carries the same
            // SiteDelete text.
            App.TapText(I18n.SiteDelete);
            App.WaitForDialog(I18n.SiteDelete).Answer(I18n.SiteDelete);
            App.WaitForPage<Views.Settings.Site.SiteList>();
            Assert.Null(CloudSite("jon barn"));
            // The list updates to no other sites and only the account's home site.
            App.WaitFor(() => !list.OtherSites.Any() && list.OwnSites.Count == 1, "the barn gone from the list");

            // A seeded site with detectors can't be deleted: the row shows the requirement text
            // and is disabled.
            OpenSiteSettings("anna", "anna1234");
            App.WaitFor(() => App.Row(I18n.SiteDelete).Text == I18n.SiteDeleteRequirement, "no delete with detectors");
            Assert.False(Phone.Invoke(() => App.Row(I18n.SiteDelete).IsEnabled));
        }

        /// <summary>
        /// The names are sorted, so comparisons don't depend on the Store's order.
        /// </summary>
        static string[] CloudAddresses(string site)
        {
            lock (App.Store.Sync)
                return App.Store.SiteAddresses(CloudSite(site)).Select(a => a.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void AddressesAreImportedFromACsvFileAndRemoved()
        {
            var page = OpenSiteSettings("alva", NewUser("alva"));
            var file = System.IO.Path.GetTempFileName();
            // Five lines: three VIRTUAL.AREA lines, one other address, and a repeat of the first
            // line's address with a new name.
            System.IO.File.WriteAllLines(file, new[] { "VIRTUAL.AREA.alva1;Hall", "VIRTUAL.AREA.alva2;Garage", "VIRTUAL.AREA.alva3;Attic", "X2.LORA.NOSUCH;Ghost", "VIRTUAL.AREA.alva1;Hall again" });
            // The variable names the file to pick; it is cleared in finally even when the wait
            // fails.
            System.Environment.SetEnvironmentVariable("QUADARIO_PICK_FILE", file);
            try
            {
                // The CSV import row shows on desktops only; its command is what the row runs.
                Phone.Invoke(() => ((ViewModels.Settings.Site.SiteSettingsViewModel)page.BindingContext).ImportCsv.Execute(null));
                var import = App.WaitForPage<Views.Settings.Site.AddressImportView>();
                var vm = (ViewModels.Settings.Site.AddressImportViewModel)Phone.Invoke(() => import.BindingContext);
                // The repeated address is dropped, leaving four rows from five lines.
                App.WaitFor(() => vm.Addresses.Count == 4, "the four different rows");
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("QUADARIO_PICK_FILE", null);
            }
            // The label tapped is the first '|'-separated form of the selected-count text,
            // formatted without arguments; Attic is tapped after it.
            App.TapText(string.Format(I18n.SelectedCount.Split('|')[0]));
            App.TapText("Attic");
            App.Tap("StartImportAction");
            // Starting the import asks for confirmation in a dialog whose title and button are
            // both Save.
            App.WaitForDialog(I18n.Save).Answer(I18n.Save);
            // The done message is formatted with 2 and 1; Attic is not imported, and only Garage
            // and Hall end up in the cloud.
            Assert.Equal(string.Format(I18n.ScanSaveDone, 2, 1), App.WaitForDialog(I18n.ImportDone).Message);
            App.WaitForDialog(I18n.ImportDone).Answer(I18n.OK);
            App.WaitForPage<Views.Settings.Site.SiteSettingsView>();
            Assert.Equal(new[] { "Garage", "Hall" }, CloudAddresses("alva home"));

            // On the addresses page Hall is selected by a tap, then removed through the toolbar
            // and a Delete confirmation.
            App.TapText(I18n.Addresses);
            App.WaitForPage<Views.Settings.Site.AddressListView>();
            App.TapText("Hall");
            App.TapToolbar("RemoveAddresses");
            App.WaitForDialog(I18n.AddressRemove).Answer(I18n.Delete);
            App.WaitFor(() => CloudAddresses("alva home").SequenceEqual(new[] { "Garage" }), "Hall removed");
        }

        [Fact]
        public void ASiteCodeIsCreatedSharedUsedToJoinAndDeleted()
        {
            // Two fresh accounts: the first makes a code for its site, and the second joins with
            // it.
            var sivPassword = NewUser("siv");
            var sunePassword = NewUser("sune");
            OpenSiteSettings("siv", sivPassword);
            App.TapText(I18n.SiteCode);
            var page = App.WaitForPage<Views.Settings.Site.SiteCodePage>();
            // A week ahead; the confirmation shows the date as yyyy-MM-dd after the ExpireDate
            // label.
            var day = System.DateTime.Today.AddDays(7);
            Phone.Invoke(() => page.Descendants().OfType<DatePicker>().Single().Date = day);
            App.Tap("CreateSiteCode");
            Assert.Equal($"{I18n.ExpireDate}: {day:yyyy-MM-dd}", App.WaitForDialog(I18n.SiteCodeCreate).Message);
            App.WaitForDialog(I18n.SiteCodeCreate).Answer(I18n.OK);
            // The code itself is read from the cloud site, then shared by mail to an address typed
            // into the prompt.
            App.WaitFor(() => CloudSite("siv home").ShareCode != null, "the site code");
            var code = CloudSite("siv home").ShareCode;
            App.Tap("ShareSiteCode");
            App.WaitForDialog(I18n.SiteCodeShare).Answer(I18n.OK, "friend@example.com");
            // The cloud's outgoing mails are searched under the lock for one to that address whose
            // body holds the code.
            App.WaitFor(() => { lock (App.Store.Sync) return App.Store.Mails.Any(m => m.To == "friend@example.com" && m.Body.Contains(code)); }, "the mail with the code");

            OpenSettings("sune", sunePassword);
            App.TapText(I18n.SiteJoin);
            // A code that isn't valid sets the context's exception, which is cleared before the
            // next try.
            App.WaitForDialog(I18n.SiteJoin).Answer(I18n.OK, "NOPE00");
            App.WaitFor(() => QuadaRio.App.Current.Context.HasException, "the error of a wrong code");
            Phone.Invoke(() => QuadaRio.App.Current.Context.ClearException.Execute(null));
            App.TapText(I18n.SiteJoin);
            // Surrounding spaces and lower case are accepted; the app names the site it found and
            // asks for OK.
            App.WaitForDialog(I18n.SiteJoin).Answer(I18n.OK, " " + code.ToLowerInvariant() + " ");
            Assert.Equal($"{I18n.SiteJoin} \"siv home\"", App.WaitForDialog(I18n.SiteJoin).Message);
            App.WaitForDialog(I18n.SiteJoin).Answer(I18n.OK);
            // The joined site becomes active and listed for the second user, and the cloud lists
            // that user on it.
            App.WaitFor(() => QuadaRio.App.Current.Context.ActiveSite?.Name == "siv home" && QuadaRio.App.Current.Context.User.UserSites.Any(s => s.Name == "siv home"), "siv's site listed and active for sune");
            Assert.True(CloudSite("siv home").Users.ContainsKey("sune"));

            // Back as the owner, the code is deleted until the cloud site holds no code.
            OpenSiteSettings("siv", sivPassword);
            App.TapText(I18n.SiteCode);
            App.Tap("DeleteSiteCode");
            App.WaitForDialog(I18n.SiteCodeDelete).Answer(I18n.OK);
            App.WaitFor(() => CloudSite("siv home").ShareCode == null, "the code deleted");
        }

        [Fact]
        public void AGuestsAccessIsChangedAndTheGuestRemoved()
        {
            var password = NewUser("vera");
            NewUser("gert");
            // The second account is added to the first one's site with VIEW access, which makes it
            // a guest there.
            lock (App.Store.Sync)
                CloudSite("vera home").Users["gert"] = "VIEW";
            OpenSiteSettings("vera", password);
            App.TapText(I18n.Users);
            var page = App.WaitForPage<Views.Settings.Site.UserListView>();
            var vm = (ViewModels.Settings.Site.UserListViewModel)Phone.Invoke(() => page.BindingContext);
            App.WaitFor(() => vm.GuestUsers.Count == 1, "the guest");
            // The owner is the only customer user, and the added account is the one guest.
            Assert.Equal(new[] { "vera" }, Phone.Invoke(() => vm.CustomerUsers.Select(u => u.Username).ToArray()));

            App.TapText("gert");
            App.WaitForPage<Views.Settings.Site.SiteUserDialog>();
            // Access is picked on the user's dialog page; FULL must reach the cloud and the row.
            Pick(I18n.Access, I18n.FULL);
            App.WaitFor(() => CloudSite("vera home").Users["gert"] == "FULL" && App.Row(I18n.Access).Text == I18n.FULL, "full access for gert");
            App.TapText(I18n.Remove);
            // Remove is confirmed with a button of the same text and leads back to the list.
            App.WaitForDialog(I18n.Remove).Answer(I18n.Remove);
            App.WaitForPage<Views.Settings.Site.UserListView>();
            App.WaitFor(() => !CloudSite("vera home").Users.ContainsKey("gert") && vm.GuestUsers.Count == 0, "gert removed");
        }

        /// <summary>
        /// Drawings are JSON objects; this returns the one with that Name, or null.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject CloudDrawing(string site, string name)
        {
            lock (App.Store.Sync)
                return CloudSite(site).Drawings.OfType<Newtonsoft.Json.Linq.JObject>().FirstOrDefault(d => (string)d["Name"] == name);
        }

        /// <summary>
        /// The drawing id of the named address on this test's site; Single needs exactly one such
        /// address, and 0 means the root, as the tree test checks.
        /// </summary>
        static int DrawingOf(string address)
        {
            lock (App.Store.Sync)
                return App.Store.Addresses.Single(a => a.Name == address && a.SiteId == CloudSite("sten home").Id).DrawingId;
        }

        // Opens the drawing dialog from the structure page and taps one of its rows.
        static void DrawingRow(string drawing, string row)
        {
            // Tapping the drawing's name opens its dialog page; the row tapped there chooses the
            // action.
            App.TapText(drawing);
            App.WaitForPage<Views.Settings.Site.SiteDrawingDialog>();
            App.TapText(row);
        }

        // Picks the option in the open picker dialog and confirms.
        static void PickInDialog(string option)
        {
            // After OK the structure page must show again, so the next step starts from there.
            App.WaitForPage<Controls.PickerDialog>();
            App.TapText(option);
            AnswerDialogPage(null, I18n.OK);
            App.WaitForPage<Views.Settings.Site.SiteStructureView>();
        }

        [Fact]
        public void TheDrawingTreeIsBuiltEditedAndPruned()
        {
            var password = NewUser("sten");
            lock (App.Store.Sync)
                App.Store.AddAddresses(App.Store.FindUser("sten"), CloudSite("sten home").Id, "[{\"AddressID\":\"VIRTUAL.AREA.sten1\",\"Name\":\"Hallway\"}]");
            OpenSiteSettings("sten", password);
            App.TapText(I18n.TreeStructure);
            var page = App.WaitForPage<Views.Settings.Site.SiteStructureView>();
            var vm = (ViewModels.Settings.Site.SiteStructureViewModel)Phone.Invoke(() => page.BindingContext);
            // The address shows at the root before any drawing exists.
            App.WaitFor(() => vm.ChildAddresses.Any(), "the hallway at the root");

            // The site's own name stands for the root drawing in the tree.
            DrawingRow("sten home", I18n.DrawingAddNew);
            App.WaitForDialog(I18n.DrawingAddNew).Answer(I18n.OK, "Cellar");
            App.WaitFor(() => CloudDrawing("sten home", "Cellar") != null && vm.ActiveDrawing.Name == "Cellar", "the cellar drawing");
            var image = System.IO.Path.ChangeExtension(System.IO.Path.GetTempFileName(), ".png");
            // A 4x4 PNG written to a temp file serves as the picked image.
            using (var bitmap = new SkiaSharp.SKBitmap(4, 4))
                System.IO.File.WriteAllBytes(image, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
            System.Environment.SetEnvironmentVariable("QUADARIO_PICK_FILE", image);
            try
            {
                DrawingRow("Cellar", I18n.DrawingDisplayType);
                // Choosing the image type takes the picked file and stores the image on the
                // drawing in the cloud.
                App.WaitForDialog(I18n.DrawingDisplayType).Answer(I18n.DisplayType_IMAGE);
                App.WaitFor(() => !string.IsNullOrEmpty((string)CloudDrawing("sten home", "Cellar")["Image"]), "an image drawing");
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("QUADARIO_PICK_FILE", null);
            }
            // Renaming an image drawing keeps its image.
            DrawingRow("Cellar", I18n.Name);
            App.WaitForDialog(I18n.Name).Answer(I18n.OK, "Wine cellar");
            App.WaitFor(() => CloudDrawing("sten home", "Wine cellar") != null, "the renamed drawing");
            Assert.False(string.IsNullOrEmpty((string)CloudDrawing("sten home", "Wine cellar")["Image"]));
            // The drawing dialog stays open after the rename, so the type row is tapped directly.
            App.TapText(I18n.DrawingDisplayType);
            App.WaitForDialog(I18n.DrawingDisplayType).Answer(I18n.DisplayType_MAP);
            // The map type is stored as DisplayType 2.
            App.WaitFor(() => (int)CloudDrawing("sten home", "Wine cellar")["DisplayType"] == 2, "a map drawing");
            // Tapping names selects drawings: first the root, then the cellar again.
            App.TapText("sten home");
            App.WaitFor(() => vm.ActiveDrawing == vm.Site.RootDrawing, "the root selected");
            App.TapText("Wine cellar");
            App.WaitFor(() => vm.ActiveDrawing.Name == "Wine cellar", "the cellar selected");

            // Adding moves the address into the drawing, so it carries that drawing's ID; removing
            // sets it back to 0.
            DrawingRow("Wine cellar", I18n.DrawingAddAddresses);
            PickInDialog("Hallway");
            App.WaitFor(() => DrawingOf("Hallway") == (int)CloudDrawing("sten home", "Wine cellar")["ID"], "the hallway in the cellar");
            DrawingRow("Wine cellar", I18n.DrawingRemoveAddresses);
            PickInDialog("Hallway");
            App.WaitFor(() => DrawingOf("Hallway") == 0, "the hallway back at the root");

            // Deleting the drawing selects the root again.
            DrawingRow("Wine cellar", I18n.DrawingDelete);
            App.WaitForDialog(I18n.DrawingDelete).Answer(I18n.Delete);
            App.WaitFor(() => CloudDrawing("sten home", "Wine cellar") == null && vm.ActiveDrawing == vm.Site.RootDrawing, "the cellar deleted");
        }

        static CloudServer.State.Customer CloudCustomer(string name)
        {
            lock (App.Store.Sync)
                return App.Store.Customers.FirstOrDefault(c => c.Name == name);
        }

        [Fact]
        public void CustomersAreListedSearchedCreatedAndEditedWithTheirSitesAndUsers()
        {
            // With both rights OpenSettings waits for three loads, and the customer rows show.
            OpenSettings("kim", NewUser("kim", "TECH_STAFF", "CUSTOMER_ADMIN"));
            App.TapText(I18n.Customers);
            var list = App.WaitForPage<Views.Settings.Customer.CustomerListView>();
            var vm = (ViewModels.Settings.Customer.CustomerListViewModel)Phone.Invoke(() => list.BindingContext);
            // The account's own customer is listed under the account's name.
            App.WaitFor(() => vm.Customers.Any(c => c.Name == "kim"), "kim's customer");

            App.TapToolbar("CreateNew");
            // Creating by name opens the new customer's edit page; its cloud object is then
            // watched.
            App.WaitForDialog(I18n.CustomerCreate).Answer(I18n.OK, "Kim Client");
            var page = App.WaitForPage<Views.Settings.Customer.EditCustomerView>();
            var customer = CloudCustomer("Kim Client");
            // Set waits for each row before the next one; the name goes last, and the page title
            // follows it.
            Set(I18n.CustomID, "KC-1");
            Set(I18n.ContactName, "Karin Boss");
            Set(I18n.ContactEmail, "karin@client.example");
            Set(I18n.ContactPhone, "+4618123456");
            Set(I18n.Name, "Kim Client AB");
            App.WaitFor(() => customer.Name == "Kim Client AB" && customer.CustomId == "KC-1" && customer.ContactName == "Karin Boss"
                && customer.ContactEmail == "karin@client.example" && customer.ContactPhone == "+4618123456" && page.Title == "Kim Client AB", "the customer's details");

            App.TapText(I18n.AccountCreate);
            // An account is made for the customer from an e-mail, found in the cloud under that
            // e-mail and listed as a row.
            App.WaitForDialog(I18n.AccountCreate).Answer(I18n.OK, "boss@client.example");
            App.WaitFor(() => Cloud("boss@client.example")?.CustomerId == customer.Id, "the customer's new user");
            App.WaitFor(() => App.Row("boss@client.example") != null, "the user listed");
            // A new site is owned by the customer and opens its settings; going back shows it on
            // the customer page.
            App.TapText(I18n.SiteCreate);
            App.WaitForDialog(I18n.SiteCreate).Answer(I18n.OK, "Client office");
            App.WaitFor(() => App.Shown<Views.Settings.Site.SiteSettingsView>()?.Title == "Client office", "the new site's settings");
            Assert.Equal(customer.Id, CloudSite("Client office").Owner);
            Phone.Back();
            App.WaitForPage<Views.Settings.Customer.EditCustomerView>();
            App.WaitFor(() => App.Row("Client office") != null, "the site listed");

            Phone.Back();
            App.WaitForPage<Views.Settings.Customer.CustomerListView>();
            // A lower-case search on the list finds the customer by its custom id.
            App.Type("SearchText", "kc-1");
            App.WaitFor(() => vm.Customers.Select(c => c.Name).SequenceEqual(new[] { "Kim Client AB" }), "the customer found by its id");
        }
    }
}
