// Zones of a site, from its settings: the zone list, a zone's settings, its detectors and its outputs.
using System.Collections.Generic;
using System.Linq;
using Android.Host;
using QuadaRio.Resources;
using QuadaRio.ViewModels.Settings.Zone;
using QuadaRio.Views.Settings;
using Xamarin.Forms;
using Xunit;
using CloudAddress = CloudServer.State.Address;

namespace QuadaRio.Tests
{
    /// <summary>
    /// Each test adds the cloud addresses it needs and removes them again in finally, so site 1's
    /// seeded zones and detectors stay as they were.
    /// </summary>
    public class ZoneTests
    {
        // anna's current site (Storgatan 12): menu, settings, the site's settings, its zones.
        static ZoneListView OpenZones()
        {
            App.Boot();
            // The preference is set before sign-in, so site 1 is the current site that the
            // SiteCurrent row opens.
            Xamarin.Essentials.Preferences.Set("last_site_id", 1);
            App.SignIn("anna", "anna1234");
            App.WaitForPage<Views.Site.SiteView>();
            // Opens the flyout menu so that its Settings row can be tapped.
            Phone.Invoke(() => ((FlyoutPage)Screen.Application.MainPage).IsPresented = true);
            App.TapText(I18n.Settings);
            App.WaitForPage<SettingsView>();
            App.TapText(I18n.SiteCurrent);
            var site = App.WaitForPage<Views.Settings.Site.SiteSettingsView>();
            App.TapText(I18n.Zones);
            var zones = App.WaitForPage<ZoneListView>();
            // As a user would, once the site and the alarm centres have loaded.
            App.WaitFor(() => !((ViewModels.Settings.Site.SiteSettingsViewModel)site.BindingContext).LoadInfo.IsExecuting
                && !QuadaRio.App.Current.Context.User.UpdateAlarmCentrals.IsExecuting, "the site loaded");
            return zones;
        }

        /// <summary>
        /// Reads the address under the store lock and returns null for an unknown ID; the delete
        /// check below relies on that.
        /// </summary>
        static CloudAddress Cloud(string id)
        {
            lock (App.Store.Sync)
                return App.Store.FindAddress(id);
        }

        // A new area on Storgatan 12 for a test to change; Remove takes it away again.
        static string AddArea(int n, string name)
        {
            App.Boot();
            // Each test passes its own n (5, 6 or 7), so no two tests share an area. The first
            // test's created zone gets .4 instead.
            var id = $"X2.VIRTUAL.AREA.1.{n}";
            lock (App.Store.Sync)
                App.Store.Addresses.Add(new CloudAddress { Id = id, Name = name, Type = -2, System = "AREA", SignalType = "area", SiteId = 1, Changed = App.Store.Now, Status = { "area:disabled" } });
            return id;
        }

        static string Config(string id, string key)
        {
            lock (App.Store.Sync)
                return App.Store.FindAddress(id)?.Config.GetValueOrDefault(key)?.ToString();
        }

        static ZoneSettingsView OpenZone(string name)
        {
            // OpenZones boots and signs in again, so every zone test begins from the same screen.
            OpenZones();
            App.TapText(name);
            return App.WaitForPage<ZoneSettingsView>();
        }

        static void Remove(params string[] ids)
        {
            lock (App.Store.Sync)
                App.Store.Addresses.RemoveAll(a => ids.Contains(a.Id));
        }

        [Fact]
        public void TheZoneListShowsTheAreasWithZigbeeReadOnlyAndCreatesAZoneThatOpensItsSettings()
        {
            App.Boot();
            lock (App.Store.Sync)
                App.Store.Addresses.Add(new CloudAddress { Id = "X2.ZONE.1.3", Name = "Garden", Type = -3, SiteId = 1, Changed = App.Store.Now });
            try
            {
                var list = OpenZones();
                var site = Phone.Invoke(() => ((ZoneListViewModel)list.BindingContext).Site);
                // Site 1's two seeded zones plus Garden make three.
                App.WaitFor(() => site.Zones.Count == 3, "the site's three zones");
                // Each zone has a tappable card, hidden for a Zigbee area, which shows a plain card instead.
                bool Tappable(string name) => Phone.Invoke(() => list.Descendants().OfType<Frame>()
                    .Single(f => f.GestureRecognizers.Any() && ((Model.Zone)f.BindingContext).Name == name).IsVisible);
                // The tappable card is hidden only for Garden, which shows the plain card instead.
                Assert.Equal((true, false, true), (Tappable("Apartment"), Tappable("Garden"), Tappable("Storage")));

                App.TapToolbar("CreateZone");
                // The cancelled dialog must create nothing; the later Single check proves that
                // only one Attic exists.
                App.WaitForDialog(I18n.ZoneCreate).Answer(I18n.Cancel);
                App.TapToolbar("CreateZone");
                App.WaitForDialog(I18n.ZoneCreate).Answer(I18n.ZoneCreate, "Attic");
                var settings = App.WaitForPage<ZoneSettingsView>();
                Assert.Equal("Attic", Phone.Invoke(() => settings.Title));
                // The zone created from the dialog is stored under ID X2.VIRTUAL.AREA.1.4, which
                // the finally block removes.
                Assert.Equal("Attic", Cloud("X2.VIRTUAL.AREA.1.4").Name);
                lock (App.Store.Sync)
                    Assert.Single(App.Store.Addresses, a => a.Name == "Attic");
            }
            finally
            {
                Remove("X2.ZONE.1.3", "X2.VIRTUAL.AREA.1.4");
            }
        }

        [Fact]
        public void EachZoneSettingIsStoredAsTheZonesConfigAndTheZoneIsDeletedAfterTwoQuestions()
        {
            var id = AddArea(5, "Garage");
            try
            {
                var settings = OpenZone("Garage");
                var zone = Phone.Invoke(() => ((ZoneSettingsViewModel)settings.BindingContext).Zone);
                // Opens a row's text dialog, answers OK with the text and waits for the row to
                // show it, so the config check that follows sees the saved value.
                void Enter(string title, string text)
                {
                    App.TapText(title);
                    App.WaitForDialog(title).Answer(I18n.OK, text);
                    App.WaitFor(() => App.Row(title).Text == text, $"{text} shown");
                }
                Enter(I18n.ArmDelay, "45");
                // The number is kept in the zone's config as the text "45".
                Assert.Equal("45", Config(id, "zone_config_arm_delay_time"));
                App.TapText(I18n.EnableDelay);
                // The switch is done only when both the cloud config and the app's zone model say
                // it is on.
                App.WaitFor(() => Config(id, "zone_config_alarm_output_delayed") == "True" && zone.EnableDelay, "delays on");

                // Nordlarm needs fire verification: refused until temperature verification is on, which then stays on.
                App.TapText(I18n.AlarmCenter);
                // Choosing this alarm centre without temperature verification is refused with a
                // fire verification dialog.
                App.WaitForDialog(I18n.AlarmCenter).Answer("Nordlarm ARC");
                App.WaitForDialog(I18n.FireVerification).Answer(I18n.OK);
                // After the refusal no alarm centre is stored.
                Assert.Null(Config(id, "zone_config_arc_name"));
                App.TapText(I18n.TempVerification);
                App.WaitFor(() => Config(id, "zone_config_fire_temp_verification") == "True" && zone.TempVerification, "temperature verification on");
                App.TapText(I18n.AlarmCenter);
                App.WaitForDialog(I18n.AlarmCenter).Answer("Nordlarm ARC");
                // With temperature verification on, the same choice is accepted and stored as the
                // value "1".
                App.WaitFor(() => Config(id, "zone_config_arc_name") == "1", "Nordlarm chosen");
                App.WaitFor(() => App.Row(I18n.AlarmCenter).Text == "Nordlarm ARC", "Nordlarm shown");
                App.TapText(I18n.TempVerification);
                // Once this centre is chosen, turning temperature verification off is refused with
                // the AlarmCenterDisable2FV message.
                Assert.Equal(I18n.AlarmCenterDisable2FV, App.WaitForDialog(I18n.FireVerification).Message);
                App.WaitForDialog(I18n.FireVerification).Answer(I18n.OK);
                // After the refusal the switch stays checked and the config still holds "True".
                Assert.True(Phone.Invoke(() => App.Row(I18n.TempVerification).IsChecked));
                Assert.Equal("True", Config(id, "zone_config_fire_temp_verification"));

                Enter(I18n.ArcUsername, "garage-1");
                Enter(I18n.ArcAreaID, "17");
                Assert.Equal(("garage-1", "17"), (Config(id, "zone_config_arc_username"), Config(id, "zone_config_arc_area")));
                Enter(I18n.Name, "Carport");
                // A rename changes both the cloud address's name and the open page's title.
                Assert.Equal(("Carport", "Carport"), (Cloud(id).Name, Phone.Invoke(() => settings.Title)));

                App.TapText(I18n.ZoneDelete);
                App.WaitForDialog(I18n.ZoneDelete).Answer(I18n.Delete);
                // Deleting takes two confirmations, and only then does the app return to the zone
                // list.
                App.WaitForDialog(I18n.ZoneDeleteConfirm).Answer(I18n.Delete);
                var list = App.WaitForPage<ZoneListView>();
                Assert.Null(Cloud(id));
                // The zone has to be gone from the site model behind the list as well as from the
                // cloud.
                App.WaitFor(() => ((ZoneListViewModel)list.BindingContext).Site.FindZone(id) == null, "the zone gone from the list");
            }
            finally
            {
                Remove(id);
            }
        }

        [Fact]
        public void DetectorsAreAddedMovedRemovedAndResetThroughThePickerAndSavedAsTheirZone()
        {
            // The two cloud addresses the picker works on. The finally block shows their seeded
            // zones: none for the yard sensor and X2.VIRTUAL.AREA.1.2 for the door.
            const string yard = "X2.LORA.70B3D5E75E00A107", storageDoor = "X2.LORA.70B3D5E75E00A106";
            var id = AddArea(6, "Cellar");
            string ZoneOf(string address) => Cloud(address).ZoneId;
            try
            {
                OpenZone("Cellar");
                ZoneDetectorSelectionViewModel Open()
                {
                    App.TapText(I18n.Detectors);
                    var page = App.WaitForPage<ZoneDetectorSelectionPage>();
                    return Phone.Invoke(() => (ZoneDetectorSelectionViewModel)page.BindingContext);
                }
                // Describes the visible items as "Key: names" per group, joined with " | ", e.g.
                // "Add: Yard climate | Move: Storage door"; with no groups it gives "".
                string Groups(ZoneDetectorSelectionViewModel vm) => Phone.Invoke(() =>
                    string.Join(" | ", vm.GroupedItems.Select(g => $"{g.Key}: {string.Join(", ", g.Where(i => i.IsVisible).Select(i => i.Address.Name))}")));
                void Pick()
                {
                    App.TapToolbar("ShowDialogCommand");
                    App.WaitForPage<ZoneAddDetectorsDialog>();
                    App.TapText("Yard climate");
                    App.TapText("Storage door");
                    App.TapButton(I18n.OK);
                }
                var detectors = Open();
                Pick();
                // The yard sensor has no zone, so it shows up under Add. The door sits in another
                // zone, so it shows up under Move.
                App.WaitFor(() => Groups(detectors) == "Add: Yard climate | Move: Storage door", "the picked detectors");
                App.TapToolbar("ResetCommand");
                // Reset asks first, and OK drops every pending change.
                App.WaitForDialog(I18n.Detectors).Answer(I18n.OK);
                App.WaitFor(() => Groups(detectors) == "", "nothing pending");

                Pick();
                App.Type("SearchText", "door");
                // The search hides Yard climate but keeps the empty Add group, so the text has a
                // blank after "Add:".
                App.WaitFor(() => Groups(detectors) == "Add:  | Move: Storage door", "only the door found");
                // The search is cleared before saving so the summary below counts both picked
                // detectors.
                App.Type("SearchText", "");
                App.TapToolbar("SaveCommand");
                var confirm = App.WaitForDialog(I18n.Detectors);
                Assert.Equal("Add 1 detector\nMove 1 detector here", confirm.Message);
                confirm.Answer(I18n.OK);
                App.WaitFor(() => Groups(detectors) == "Selected: Storage door, Yard climate", "both in the zone");
                // After saving, both cloud addresses carry the new area's ID as their zone.
                Assert.Equal((id, id), (ZoneOf(yard), ZoneOf(storageDoor)));

                // Back on the zone's settings and in again: removing one is saved too.
                Phone.Back();
                // The settings row now shows the detector count, e.g. "Count: 2".
                App.WaitFor(() => App.Row(I18n.Detectors)?.Text == $"{I18n.Count}: 2", "the detector count");
                detectors = Open();
                // The door's remove button, once its row is shown.
                App.WaitFor(() =>
                {
                    // This runs on every retry of the wait. Until the door's row is shown the
                    // button is null and nothing is clicked; once it appears it is clicked once
                    // and the wait ends.
                    var remove = App.Page.Descendants().OfType<Button>().SingleOrDefault(b => (b.CommandParameter as DetectorItem)?.Address.Name == "Storage door");
                    (remove as IButtonController)?.SendClicked();
                    return remove != null;
                }, "the door's row");
                App.TapToolbar("SaveCommand");
                App.WaitForDialog(I18n.Detectors).Answer(I18n.OK);
                App.WaitFor(() => Groups(detectors) == "Selected: Yard climate", "the door gone from the zone");
                // Removing a detector from the zone saves an empty zone ID, not null.
                Assert.Equal("", ZoneOf(storageDoor));
            }
            finally
            {
                lock (App.Store.Sync)
                {
                    // Puts both detectors back in their seeded zones whatever the test reached.
                    App.Store.FindAddress(yard).ZoneId = "";
                    App.Store.FindAddress(storageDoor).ZoneId = "X2.VIRTUAL.AREA.1.2";
                }
                Remove(id);
            }
        }

        [Fact]
        public void OutputsOfASingleAddressOrAGroupAreAddedEditedAndDeletedAsTheZonesOutputList()
        {
            var id = AddArea(7, "Loft");
            // Returns a deep copy taken under the lock, so the assertions read a snapshot the app
            // cannot change meanwhile; null if no outputs are stored.
            Newtonsoft.Json.Linq.JArray Saved()
            {
                lock (App.Store.Sync)
                    return (Newtonsoft.Json.Linq.JArray)Cloud(id).Config.GetValueOrDefault("zone_config_outputs")?.DeepClone();
            }
            try
            {
                OpenZone("Loft");
                App.TapText(I18n.AlarmOutputs);
                var list = App.WaitForPage<Views.Settings.Zone.ZoneListOutputsPage>();
                var outputs = Phone.Invoke(() => (ZoneListOutputsViewModel)list.BindingContext);

                App.TapToolbar("AddCommand");
                App.TapText(I18n.ZoneOutputSingle);
                App.TapText("Siren");
                App.WaitForPage<Views.Settings.Zone.ZoneEditOutputPage>();
                App.TapText(I18n.AlarmOutputTime1);
                App.WaitForDialog(I18n.AlarmOutputTime1).Answer(I18n.OK, "30");
                App.TapText(I18n.Add);
                // The trigger picker is tapped only after its popup has faded fully in.
                App.WaitFor(() => App.Page is Views.Parts.CustomPickerPopupPage p && p.Opacity == 1, "the trigger picker faded in");
                App.TapText(I18n.status_fault_power);
                App.WaitFor(() => !Views.Parts.CustomPicker.IsShowingPopup, "the trigger picked");
                Phone.Back();
                // As a user would, the next step waits for the saved list shown again.
                void Settled(int count) => App.WaitFor(() => Saved()?.Count == count && !outputs.Saving && !outputs.Site.UpdateAddresses.IsExecuting, $"{count} outputs saved");
                Settled(1);
                var single = Saved()[0];
                // The single output keeps its type, its address and the 30-second time under
                // output_1.
                Assert.Equal(("single", "X2.LORA.70B3D5E75E00A108", 30), ((string)single["type"], (string)single["address"], (int)single["output_1"]["time"]));
                Assert.Contains("fault:power", single["output_1"]["triggers"].Values<string>());

                // A group number is asked again until it is 1-255.
                App.TapToolbar("AddCommand");
                App.TapText(I18n.ZoneOutputMulticast);
                // 300 is above the allowed range, so the app asks again and shows the limit error
                // first.
                App.WaitForDialog(I18n.ZoneOutputMulticastGroup).Answer(I18n.OK, "300");
                var refused = App.WaitForDialog(I18n.ZoneOutputMulticastGroup);
                Assert.Equal(I18n.ZoneOutputMulticastGroupLimitError, refused.Message);
                refused.Answer(I18n.OK);
                App.WaitForDialog(I18n.ZoneOutputMulticastGroup).Answer(I18n.OK, "5");
                App.WaitForPage<Views.Settings.Zone.ZoneEditOutputPage>();
                Phone.Back();
                Settled(2);
                // The group output is appended after the single one and stores its number, 5.
                Assert.Equal(("group", 5), ((string)Saved()[1]["type"], (int)Saved()[1]["group"]));

                // A group output is listed under the multicast text followed by " - " and its
                // group number.
                App.TapText($"{I18n.ZoneOutputMulticast} - 5");
                App.WaitForPage<Views.Settings.Zone.ZoneEditOutputPage>();
                App.TapToolbar("DeleteOutput");
                App.WaitForDialog(I18n.OutputDelete).Answer(I18n.Delete);
                Settled(1);
                // After deleting, the app returns to the same list page instance rather than
                // opening a new one.
                Assert.Same(list, App.WaitForPage<Views.Settings.Zone.ZoneListOutputsPage>());
                Assert.Equal("single", (string)Saved()[0]["type"]);
                App.WaitFor(() => outputs.Outputs.Count == 1, "one output listed");
            }
            finally
            {
                Remove(id);
            }
        }
    }
}
