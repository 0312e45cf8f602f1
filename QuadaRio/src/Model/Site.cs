/*
 * Holds one site's cloud-backed state (settings, status counts, addresses, zones, drawings,
 * actions, receivers, history and users) and keeps it in step with the Cloud API. Reloads run
 * through six AsyncCommands that share one semaphore. Each reload fetches from Cloud and hands the
 * result to an Assign or Merge method, which reuses existing objects by ID, creates missing ones
 * and raises property-change notifications. Setter-style methods call Cloud first and change the
 * local value only after that call returns. Drawings are edited locally and then written back as a
 * whole list by SaveDrawings, with ID 0 standing for a root drawing that is never sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuadaRio.API;
using QuadaRio.Scanning;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Action = QuadaRio.Model.Action;

namespace QuadaRio.Model 
{
    /// <summary>
    /// Equality and the hash code depend only on ID, so two Site instances for the same server ID
    /// compare equal.
    /// </summary>
    public class Site : ModelObject
    {
        public int ID { get; }

        public int OwnerID { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Location { get; private set; }
        public string Address { get; private set; }
        public string City { get; private set; }
        public Position? Coordinates { get; private set; }
        /// <summary>
        /// Empty when Coordinates is null or when either component is exactly 0.0; for example
        /// (45.1, 0.0) yields "" even though the position is set.
        /// </summary>
        public string CoordinatesString => Coordinates is Position c
                                            && c.Latitude != 0.0 && c.Longitude != 0.0
                                            ? c.ToDisplay()
                                            : "";
        /// <summary>
        /// Null when the server's string does not parse as an invariant-culture float, so "" and
        /// "abc" both give null.
        /// </summary>
        public float? TempSetPoint { get; private set; }
        public bool ConsumptionReport { get; private set; }
        public string SiteCode { get; private set; }
        public string SiteCodeExpiration { get; private set; }
        public GuestAccess DefaultGuestAccess { get; private set; }
        public bool AllowGuestSMS { get; private set; }

        public int FaultCount { get; private set; }
        public int AlarmCount { get; private set; }
        public int DisabledCount { get; private set; }

        /// <summary>
        /// Passed to GetSiteAddresses on the next address reload; it is null until the first
        /// successful DoUpdateAddresses.
        /// </summary>
        public DateTime? LastAddressUpdate { get; set; }
        /// <summary>
        /// Lower bound for the next stats window in DoUpdateStats; it is set to the end of the
        /// previous window.
        /// </summary>
        public DateTime? LastStatUpdate { get; set; }
        /// <summary>
        /// The larger of the number of loaded entries and the count reported by the server.
        /// </summary>
        public int HistoryCountEstimate { get; private set; }

        /// <summary>
        /// This and the other read-only lists are replaced with new lists instead of being mutated,
        /// so a caller holding the old reference keeps an unchanged snapshot.
        /// </summary>
        public IReadOnlyList<Address> Addresses { get; private set; } = new List<Address>();
        public Address FindAddress(string id)
            => Addresses.FirstOrDefault(addr => addr.ID == id);
        public IReadOnlyList<LogEntry> History { get; private set; } = new List<LogEntry>();
        public IReadOnlyList<Action> Actions { get; private set; } = new List<Action>();
        public Action FindAction(int id) => Actions.FirstOrDefault(action => action.ID == id);
        public IReadOnlyList<Receiver> Receivers { get; private set; } = new List<Receiver>();
        public Receiver FindReceiver(int id) => Receivers.FirstOrDefault(receiver => receiver.ID == id);
        /// <summary>
        /// Unlike the read-only lists, Drawings is mutated in place (Add, Remove, Clear) so
        /// observers see single changes; the root drawing is never in it.
        /// </summary>
        public ObservableCollection<Drawing> Drawings { get; private set; } = new ObservableCollection<Drawing>();
        public Drawing RootDrawing { get; private set; }
        /// <summary>
        /// ID 0 returns RootDrawing, which lives outside Drawings; any other ID is searched in
        /// Drawings and gives null if it is absent.
        /// </summary>
        public Drawing FindDrawing(int id) => id == 0 ? RootDrawing : Drawings.FirstOrDefault(drawings => drawings.ID == id);
        public IReadOnlyList<Zone> Zones { get; private set; } = new List<Zone>();
        /// <summary>
        /// Zones are matched through the string ID of their Address, not through a zone number.
        /// </summary>
        public Zone FindZone(string id) => Zones.FirstOrDefault(zone => zone.Address.ID == id);
        /// <summary>
        /// Stays null until AssignFrom sees a non-null UserList or DoUpdateUsers runs.
        /// </summary>
        public IReadOnlyList<SiteUserInfo> SiteUsers { get; private set; }

        public AsyncCommand UpdateSite { get; }
        public AsyncCommand UpdateActionsAndReceivers { get; }
        public AsyncCommand UpdateAddresses { get; }
        public AsyncCommand UpdateHistory { get; }
        public AsyncCommand UpdateStats { get; }
        public AsyncCommand UpdateUsers { get; }
        /// <summary>
        /// Passed to all six update commands below, so they all go through the same
        /// AsyncCommandSemaphore.
        /// </summary>
        public AsyncCommandSemaphore UpdateSemaphore { get; } = new AsyncCommandSemaphore();

        public Site(Cloud cloud, int id) : base(cloud)
        {
            ID = id;

            UpdateSite = new AsyncCommand(
                param => DoUpdateSite(param is bool b && b),
                null,
                UpdateSemaphore,
                false
            );
            UpdateActionsAndReceivers = new AsyncCommand(
                DoUpdateActionsAndReceivers,
                null,
                UpdateSemaphore,
                false
            );
            UpdateAddresses = new AsyncCommand(
                DoUpdateAddresses,
                null,
                UpdateSemaphore,
                false
            );
            UpdateHistory = new AsyncCommand(
                DoUpdateHistory,
                null,
                UpdateSemaphore,
                false
            );
            UpdateStats = new AsyncCommand(
                DoUpdateStats,
                null,
                UpdateSemaphore,
                false
            );
            UpdateUsers = new AsyncCommand(
                DoUpdateUsers,
                null,
                UpdateSemaphore,
                false
            );
        }

        /// <summary>
        /// Copies server fields, then merges status, drawings, users and addresses. The step order
        /// matters because MergeDrawingsFrom names a new root drawing from Name, which is assigned
        /// just before.
        /// </summary>
        internal async Task AssignFrom(SiteInfo site_info, bool load_new_addresses = false)
        {
            // A null site_info changes nothing but still raises a change notification for every
            // property (null name).
            if (site_info is null) {
                OnPropertyChanged(null);
                return;
            }
            OwnerID = site_info.OwnerID;
            Name = site_info.Name;
            Description = site_info.Description;
            Location = site_info.Location;
            Address = site_info.Address;
            City = site_info.City;
            Coordinates = site_info.Coordinates;
            // For example "21.5" gives 21.5f. NumberStyles.Float allows no group separators, so
            // "21,5" fails and gives null.
            TempSetPoint = float.TryParse(
                site_info.TempSetPoint,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var f
            ) ? (float?) f : null;
            // True only for the exact string "1"; "true", "01" or null give false.
            ConsumptionReport = site_info.ConsumptionReport == "1";
            SiteCode = site_info.SiteCode;
            SiteCodeExpiration = site_info.SiteCodeExpireDate;
            DefaultGuestAccess = site_info.DefaultGuestAccess;
            AllowGuestSMS = site_info.AllowGuestSMS;

            AssignStatusFrom(site_info.Status);
            MergeDrawingsFrom(site_info.Drawings);
            // A null UserList keeps the previous SiteUsers rather than clearing them.
            if (site_info.UserList != null)
            {
                SiteUsers = site_info.UserList.ToList();
            }

            // When AddressIDs is null the current Addresses are left as they are.
            if (site_info.AddressIDs is string[] ids)
            {
                // Unknown IDs are fetched one after another. If ids repeats an unknown ID it is
                // fetched twice, but MergeAddressesFrom adds only one Address for it.
                if (load_new_addresses)
                {
                    var new_addresses = new List<AddressInfo>();
                    foreach (var id in ids)
                    {
                        if (FindAddress(id) is null) {
                            new_addresses.Add(await Cloud.FetchAddress(ID, id));
                        }
                    }
                    MergeAddressesFrom(new_addresses.ToArray());
                }

                // different address set! Update
                var new_addr_list = Addresses.Where(addr => ids.Contains(addr.ID)).ToList();
                var removed_addr = Addresses.Except(new_addr_list).ToList();

                Addresses = new_addr_list;
                // Disposal happens after the swap, so Addresses never exposes a disposed item.
                removed_addr.DisposeItems();
            }

            OnPropertyChanged(null);
        }

        /// <summary>
        /// A null info keeps the previous counts and raises no notifications.
        /// </summary>
        internal void AssignStatusFrom(SiteInfo.StatusInfo info)
        {
            if (info is null) {
                return;
            }
            FaultCount = info.DivergentCount.Fault;
            AlarmCount = info.DivergentCount.Alarm;
            DisabledCount = info.DivergentCount.Disabled;
            OnPropertyChanged(nameof(FaultCount));
            OnPropertyChanged(nameof(AlarmCount));
            OnPropertyChanged(nameof(DisabledCount));
        }

        private void MergeDrawingsFrom(SiteInfo.DrawingInfo[] drawing_infos)
        {
            // The root drawing is created once, with the site name at that moment; later calls
            // leave its name unchanged.
            if (RootDrawing is null)
            {
                RootDrawing = new Drawing(this, 0);
                RootDrawing.Update(Name, "root", DrawingDisplayType.NONE, "", null);
            }

            // A null list empties Drawings but keeps RootDrawing.
            if (drawing_infos is null)
            {
                Drawings.Clear();
                OnPropertyChanged(nameof(RootDrawing));
                OnPropertyChanged(nameof(Drawings));
                return;
            }

            // The first pass creates or updates every listed drawing. Drawings missing from
            // drawing_infos are not removed here.
            foreach (var info in drawing_infos)
            {
                var drawing = FindDrawing(info.ID);
                var is_new = false;
                if (drawing is null)
                {
                    drawing = new Drawing(this, info.ID);
                    is_new = true;
                }
                drawing.Update(info.Name, info.Type, info.DisplayType, info.Image, info.Coordinates);

                if (is_new)
                {
                    Drawings.Add(drawing);
                }
            }
            // Parents are linked in a second pass, after all drawings exist, so a parent listed
            // later in the array is still found. ParentID 0 links to RootDrawing, and an unknown
            // ParentID sets Parent to null.
            foreach (var info in drawing_infos)
            {
                FindDrawing(info.ID).Parent = FindDrawing(info.ParentID);
            }
            OnPropertyChanged(nameof(RootDrawing));
            OnPropertyChanged(nameof(Drawings));
        }

        /// <summary>
        /// The new lists follow server order and reuse existing objects by ID. Objects the server
        /// no longer lists are dropped from the lists.
        /// </summary>
        private void MergeActionsAndReceivers(ActionInfo[] action_infos, ReceiverInfo[] receiver_infos)
        {
            var action_list = new List<Action>();
            foreach (var info in action_infos)
            {
                action_list.Add(Actions.FirstOrDefault(a => a.ID == info.ActionID) ?? new Action(this, info));
            }
            var receiver_list = new List<Receiver>();
            foreach (var info in receiver_infos)
            {
                receiver_list.Add(Receivers.FirstOrDefault(r => r.ID == info.ReceiverID) ?? new Receiver(this, info));
            }

            // The lists are assigned before the AssignFrom loops because FindAction and
            // FindReceiver search the new lists, which also holds for freshly created objects.
            Actions = action_list;
            Receivers = receiver_list;

            foreach (var info in action_infos)
            {
                FindAction(info.ActionID).AssignFrom(info);
            }
            foreach (var info in receiver_infos)
            {
                FindReceiver(info.ReceiverID).AssignFrom(info);
            }

            OnPropertyChanged(nameof(Actions));
            OnPropertyChanged(nameof(Receivers));
        }

        /// <summary>
        /// Adds unknown addresses and updates every supplied one, but never removes any; the result
        /// is sorted by lower-cased name, so "beta", "Alpha" becomes "Alpha", "beta".
        /// </summary>
        internal void MergeAddressesFrom(AddressInfo[] raw_addresses)
        {
            var address_list = Addresses.ToList();
            foreach (var raw_address in raw_addresses)
            {
                // Checking the growing address_list also stops duplicate IDs within raw_addresses
                // from creating two Address objects.
                if (address_list.All(addr => addr.ID != raw_address.ID))
                {
                    address_list.Add(new Address(this, raw_address));
                }
            }
            foreach (var raw_address in raw_addresses)
            {
                // First cannot fail here because the previous loop guaranteed an entry for every
                // raw ID.
                address_list.First(addr => addr.ID == raw_address.ID).UpdateFrom(raw_address);
            }
            Addresses = address_list.OrderBy(addr => addr.Name.ToLowerInvariant()).ToList();

            var zone_list = Zones.ToList();
            // Only Area and ZigbeeArea addresses get zones, and the != check gives each of them at
            // most one Zone.
            foreach (var address in Addresses.Where(addr => addr.Type == API.DeviceType.Area || addr.Type == API.DeviceType.ZigbeeArea))
            {
                if (zone_list.All(zone => zone.Address != address))
                {
                    zone_list.Add(new Zone(address));
                }
            }
            // Every zone refreshes its members, including zones that already existed, once
            // Addresses holds the final sorted list.
            foreach (var zone in zone_list)
            {
                zone.UpdateAddresses();
            }

            Zones = zone_list.OrderBy(zone => zone.Address.Name.ToLowerInvariant()).ToList();
            OnPropertyChanged(nameof(Addresses));
            OnPropertyChanged(nameof(Zones));
        }

        internal void MergeHistoryFrom(LogEntry[] new_entries)
        {
            // How old and new entries are combined is left to LogEntry.Merge.
            History = LogEntry.Merge(History, new_entries).ToArray();
            OnPropertyChanged(nameof(History));
        }

        private async Task DoUpdateSite(bool load_new_addresses = false)
        {
            // Passes the flag from the UpdateSite command parameter through to AssignFrom.
            var site_info = await Cloud.GetSite(ID);
            await AssignFrom(site_info, load_new_addresses);
        }

        private async Task DoUpdateActionsAndReceivers()
        {
            // Both fetches finish before anything is merged, so an exception in either leaves
            // Actions and Receivers unchanged.
            var actions = await Cloud.GetSiteActions(ID);
            var receivers = await Cloud.GetSiteReceivers(ID);
            MergeActionsAndReceivers(actions, receivers);
        }

        private async Task DoUpdateAddresses()
        {
            // Sends the previous timestamp, which is null on the first run; the timestamp is
            // advanced only after the merge succeeds.
            MergeAddressesFrom(await Cloud.GetSiteAddresses(ID, LastAddressUpdate));
            LastAddressUpdate = DateTime.Now;
            OnPropertyChanged(nameof(LastAddressUpdate));
        }

        private async Task DoUpdateHistory()
        {
            // Example: History holds 120 entries after the merge and the server reports 3400, so
            // the estimate is 3400; if the server reports 0, it is 120.
            var (entries, count) = await Cloud.GetSiteHistory(ID, 500, 0);
            MergeHistoryFrom(entries);
            HistoryCountEstimate = Math.Max(History.Count, count);
            OnPropertyChanged(nameof(HistoryCountEstimate));
        }

        private async Task DoUpdateStats()
        {
            // The window starts at midnight six days ago, or at the last update if that is later;
            // on the first run the window is always at least six days long.
            var from = DateTime.Today.AddDays(-6);
            if (LastStatUpdate is DateTime t && from < t)
            {
                from = t;
            }
            var now = DateTime.Now;

            // no need to update stats so often
            if ((now - from).TotalMinutes < 5)
            {
                return;
            }    
            
            var stats = await Cloud.GetSiteStats(ID, from, now);
            // now is taken before the request, so the next window starts exactly where this one
            // ended.
            LastStatUpdate = now;
            OnPropertyChanged(nameof(LastStatUpdate));

            foreach (var device_stats in stats)
            {
                // Stats for addresses that are not loaded are skipped.
                var addr = FindAddress(device_stats.AddressID);
                if (addr is null)
                {
                    continue;
                }
                foreach (var series in device_stats.Series)
                {
                    addr.Stats.UpdateFrom(series, from, now);
                }
            }
            OnPropertyChanged(nameof(Addresses));
            
        }

        private async Task DoUpdateUsers()
        {
            // Replaces the whole list with the server's answer.
            SiteUsers = await Cloud.GetSiteUsers(ID);
            OnPropertyChanged(nameof(SiteUsers));
        }

        /// <summary>
        /// Name changes only after ConfigSite returns, so an exception keeps the old value. The
        /// Change methods below follow the same pattern.
        /// </summary>
        public async Task ChangeName(string name)
        {
            await Cloud.ConfigSite(ID, name: name);
            Name = name;
            OnPropertyChanged(nameof(Name));
        }

        public async Task ChangeDescription(string description)
        {
            await Cloud.ConfigSite(ID, description: description);
            Description = description;
            OnPropertyChanged(nameof(Description));
        }

        public async Task ChangeLocation(string location)
        {
            await Cloud.ConfigSite(ID, location: location);
            Location = location;
            OnPropertyChanged(nameof(Location));
        }

        public async Task ChangeAddress(string address)
        {
            await Cloud.ConfigSite(ID, address: address);
            Address = address;
            OnPropertyChanged(nameof(Address));
        }

        public async Task ChangeCity(string city)
        {
            await Cloud.ConfigSite(ID, city: city);
            City = city;
            OnPropertyChanged(nameof(City));
        }

        public async Task ChangeCoordinates(Position coordinates)
        {
            await Cloud.ConfigSite(ID, coordinates: coordinates);
            Coordinates = coordinates;
            OnPropertyChanged(nameof(Coordinates));
            // CoordinatesString is derived from Coordinates, so it is notified as well.
            OnPropertyChanged(nameof(CoordinatesString));
        }

        public async Task ChangeTempSetPoint(float? value)
        {
            // Sent with one decimal in invariant culture: 19f becomes "19.0", and null becomes "".
            await Cloud.ConfigSite(ID, temp_set_point: value?.ToString("F1", CultureInfo.InvariantCulture) ?? "");
            TempSetPoint = value;
            OnPropertyChanged(nameof(TempSetPoint));
        }

        public async Task ChangeGuestAccess(GuestAccess access)
        {
            await Cloud.ConfigSite(ID, default_guest_access: access);
            DefaultGuestAccess = access;
            OnPropertyChanged(nameof(DefaultGuestAccess));
        }

        public async Task ChangeAllowGuestSMS(bool allowGuestSMS)
        {
            await Cloud.ConfigSite(ID, allow_guest_sms: allowGuestSMS);
            AllowGuestSMS = allowGuestSMS;
            OnPropertyChanged(nameof(AllowGuestSMS));
        }

        public async Task CreateSiteCode(DateTime expire_date)
        {
            // Stores the expiration returned by the server rather than the requested expire_date.
            var (site_code, expire) = await Cloud.CreateSiteCode(ID, expire_date);
            SiteCode = site_code;
            SiteCodeExpiration = expire;
            OnPropertyChanged(nameof(SiteCode));
            OnPropertyChanged(nameof(SiteCodeExpiration));
        }

        public async Task ShareSiteCode(string email)
        {
            await Cloud.ShareSiteCode(ID, email);
        }

        public async Task DeleteSiteCode()
        {
            await Cloud.DeleteSiteCode(ID);
            // Both fields are cleared locally only after the server call returns.
            SiteCode = null;
            SiteCodeExpiration = null;
            OnPropertyChanged(nameof(SiteCode));
            OnPropertyChanged(nameof(SiteCodeExpiration));
        }

        public async Task ChangeUserAccess(string username, GuestAccess access)
        {
            await Cloud.ConfigSiteUser(ID, username, access);
            // Reloads the full user list through the command, which goes through the shared
            // semaphore, instead of patching the entry locally.
            await UpdateUsers.ExecuteAsync(null);
        }

        public async Task RemoveAddresses(Address[] to_remove)
        {
            // Each address is first moved to RootDrawing, concurrently, before the server removes
            // them from the site.
            await Task.WhenAll(to_remove.Select(a => a.ChangeDrawing(RootDrawing, false)).ToArray()); // remove from its old drawing
            await Cloud.RemoveAddressesFromSite(ID, to_remove.Select(addr => addr.ID).ToArray());
            // The addresses are dropped locally and disposed before the reload, so the reload
            // cannot return them from the old list.
            Addresses = Addresses.Where(addr => !to_remove.Contains(addr)).ToList();
            to_remove.DisposeItems();
            OnPropertyChanged(null);
            await UpdateAddresses.ExecuteAsync(null);
        }

        public async Task RemoveUser(string username)
        {
            await Cloud.DeleteSiteUsers(ID, new string[] { username });
            SiteUsers = SiteUsers.Where(info => info.Username != username).ToArray();
            OnPropertyChanged(nameof(SiteUsers));
        }

        public async Task<Zone> CreateZone(string name)
        {
            // The new area number is the highest AreaID plus 1, or 1 with no zones. Example: zones
            // 1, 2 and 5 give 6, and on site 12 the address ID becomes "VIRTUAL.AREA.12.6".
            int new_area_id = Zones.Count == 0 ? 1 : Zones.Max(zone => zone.AreaID) + 1;
            var params_ = new []
            {
                new ScanItem(null)
                {
                    AddressID = $"VIRTUAL.AREA.{ID}.{new_area_id}",
                    Name = name,
                    System = "AREA",
                    SignalType = "area"
                }
            };
            await Cloud.SaveAddressesToSite(ID, JsonConvert.SerializeObject(params_));
            await UpdateAddresses.ExecuteAsync(null);
            // Null if the reload did not produce a zone with the new area number.
            return Zones.FirstOrDefault(zone => zone.AreaID == new_area_id);
        }

        public async Task DeleteZone(Zone zone)
        {
            // The zone's address is dropped from both lists locally before the reload.
            await Cloud.DeleteAddresses(ID, new []{ zone.ID });
            Addresses = Addresses.Where(addr => addr != zone.Address).ToList();
            Zones = Zones.Where(z => z != zone).ToList();

            // the server will set the area_id to 0. To avoid a refresh from the server, update locally
            foreach (var addr in zone.Addresses)
            {
                addr._zoneID = "";
                addr.Zone = null;
            }

            OnPropertyChanged(null);
            await UpdateAddresses.ExecuteAsync(null);
        }

        private async Task SaveDrawings()
        {
            // Every drawing in Drawings needs a non-null Parent, because Parent.ID is read for
            // each one. Children of the root are sent with ParentID 0.
            var drawing_infos = Drawings.Select(
                drawing => new SiteInfo.DrawingInfo
                {
                    ID = drawing.ID,
                    Name = drawing.Name,
                    Type = drawing.Type,
                    ParentID = drawing.Parent.ID,
                    DisplayType = drawing.DisplayType,
                    Image = drawing.Image,
                    Coordinates = drawing.Coordinates
                }
            ).Where(info => info.ID > 0).ToList();
            await Cloud.ConfigSite(ID, drawings: drawing_infos);
            OnPropertyChanged(nameof(Drawings));
        }

        public async Task<Drawing> CreateDrawing(string name, Drawing parent)
        {
            // Example: existing IDs 1 and 4 give 5, and an empty collection gives 1. The drawing
            // is added locally before SaveDrawings sends the list.
            var drawing_id = Drawings.Any() ? Drawings.Max(d => d.ID) + 1 : 1;
            var new_drawing = new Drawing(this, drawing_id);
            new_drawing.Update(name, "", DrawingDisplayType.NONE, "", null);
            new_drawing.Parent = parent;
            Drawings.Add(new_drawing);
            await SaveDrawings();
            return new_drawing;
        }

        public async Task ConfigDrawing(Drawing drawing, string name = null, string type = null, DrawingDisplayType? displayType = null, FileResult imageFile = null, Position? position = null)
        {
            // With no argument given, nothing is changed or sent.
            if (name == null && type == null && displayType == null && imageFile == null && position == null)
            {
                return;
            }

            var display_type_before = drawing.DisplayType;
            var image_id = drawing.Image;

            // if the drawing showed an image that is replaced or no longer shown, the old image is removed
            if (display_type_before == DrawingDisplayType.IMAGE && displayType != null
                && (displayType != DrawingDisplayType.IMAGE || imageFile is object))
            {
                await Cloud.DeleteDrawingImage(ID, drawing.ID); 
                image_id = "";
            }

            if (displayType == DrawingDisplayType.IMAGE && imageFile is object)
            {
                // Both streams are disposed when this block ends, after the upload has finished.
                using var str = await imageFile.OpenReadAsync();
                using var buff = new BufferedStream(str);
                image_id = await Cloud.UploadDrawingImage(ID, drawing.ID, buff, imageFile.FileName);
            }

            // Omitted arguments keep the drawing's current values, while image_id reflects any
            // delete or upload above.
            drawing.Update(name ?? drawing.Name, type ?? drawing.Type,
                            displayType ?? drawing.DisplayType, image_id,
                            position ?? drawing.Coordinates);

            // this will be updated by the API upload image call
            if (displayType != DrawingDisplayType.IMAGE)
            {
                await SaveDrawings();
            }
        }

        public async Task DeleteDrawing(Drawing drawing)
        {
            // Only an empty drawing can be deleted; otherwise a CloudException with app_internal
            // is thrown and nothing changes.
            if (drawing.Children.Any() || drawing.ChildAddresses.Any())
            {
                throw new CloudException(ErrorCodes.app_internal, "Can't delete drawing with content");
            }
            // The parent link is cleared before removal, and the saved list no longer contains the
            // drawing.
            drawing.Parent = null;
            Drawings.Remove(drawing);
            await SaveDrawings();
        }


        private bool Equals(Site other)
        {
            return ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a subclass instance with the same ID is not equal.
            return obj.GetType() == GetType() && Equals((Site) obj);
        }

        /// <summary>
        /// Uses ID as the hash, consistent with the ID-only equality.
        /// </summary>
        public override int GetHashCode() => ID;

        public async Task<(bool, string)> SyncAddresses(string[] addressList)
        {
            // Returns the server's tuple unchanged; local Addresses are not reloaded here.
            return await Cloud.SyncAddresses(ID, addressList);
        }

        public async Task Delete()
        {
            // Only the server call is made; this object and its lists are left as they are.
            await Cloud.DeleteSite(ID);
        }

        public override void Dispose()
        {
            // Disposes the addresses but leaves the Addresses list itself in place.
            Addresses.DisposeItems();
        }
    }
}
