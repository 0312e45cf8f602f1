/*
 * Represents one device or address at a site, whose data is all taken from API.AddressInfo
 * snapshots. UpdateFrom copies a snapshot into status, config, extra, command and log data,
 * rebuilds the activity series from today's log entries, then passes null to OnPropertyChanged.
 * The remaining properties are all computed on each read from that stored data. These include the
 * device type, status texts and colours, the full-status list, and the alarm and smoke silence
 * times. The Update command runs DoUpdate, which fetches a fresh snapshot from the cloud and feeds
 * it to UpdateFrom. ChangeConfigs sends config changes to the cloud and then runs Update, so the
 * stored values match the server again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using QuadaRio.Resources;
using QuadaRio.Utils;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace QuadaRio.Model
{
    public class Address : ModelObject
    {

        /// <summary>
        /// Backing field for Drawing. Only the Drawing setter changes it, so that the drawing's own
        /// address membership stays in step.
        /// </summary>
        private Drawing _drawing;

        public Site Site { get; }

        public string ID { get; }
        public int CustomerID { get; }
        public string Name { get; private set; }
        public string System { get; private set; }
        public string SystemName { get; private set; }
        public string SignalType { get; set; }
        public int TxCounter { get; private set; }
        public int Acknowledged { get; private set; }
        public DateTime? LastTimestamp { get; private set; }

        /// <summary>
        /// Starts empty so that every HasStatus, CountStatus and IsNormal query works before the
        /// first UpdateFrom.
        /// </summary>
        public IReadOnlyList<API.StatusItem> StatusItems { get; private set; } = Array.Empty<API.StatusItem>();

        public bool HasStatus(API.StatusType type) => StatusItems.Any(item => item.Type == type);
        public bool HasStatus(string key) => StatusItems.Any(item => item.Key == key);
        public bool HasFire => HasStatus("alarm:fire");
        public bool HasComError => HasStatus("fault:comerr");
        public bool HasAlarm => HasStatus(API.StatusType.alarm);
        public bool HasFault => HasStatus(API.StatusType.fault);

        public bool HasAlarmOrFault => HasAlarm || HasFault;

        /// <summary>
        /// Key of the first status item of type area, or an empty string when there is none.
        /// </summary>
        public string AreaStatus
        {
            get
            {
                if (!HasStatus(API.StatusType.area))
                {
                    return "";
                }

                API.StatusItem status = StatusItems.First(item => item.Type == API.StatusType.area);
                return status.Key;
            }
        }

        public int CountStatus(API.StatusType type) => StatusItems.Count(item => item.Type == type);

        /// <summary>
        /// Also true when StatusItems is empty, because All holds on an empty sequence.
        /// </summary>
        public bool IsNormal => StatusItems.All(item => item.Type == API.StatusType.normal);


        /// <summary>
        /// True when some extra_full_status entry has a non-empty value and the device is not a
        /// NanoMotion. A null ExtraInfo gives false. HasFullStatus adds the condition that a Zone
        /// is assigned.
        /// </summary>
        public bool HasNotNormalStatus => (ExtraInfo?.Any(item => item.RawKey.Equals("extra_full_status") && item.Value != "") ?? false) && Type != API.DeviceType.X2_NanoMotion;
        public bool HasFullStatus => (ExtraInfo?.Any(item => item.RawKey.Equals("extra_full_status") && item.Value != "") ?? false) && Type != API.DeviceType.X2_NanoMotion && Zone != null;

        /// <summary>
        /// Empty unless HasFullStatus. Otherwise it takes the first extra_full_status value, drops
        /// one leading space and splits it on spaces. Tokens containing fault:, output:, prealarm:
        /// or disabled: are discarded. Burglary and water alarms get fixed texts, and every other
        /// token is translated with the StatusText of the StatusItem that has the same key.
        /// Example: " alarm:fire fault:comerr" yields only the translated alarm:fire text.
        /// </summary>
        public string[] GetFullStatus()
        {
            if (!HasFullStatus) return Array.Empty<string>();
            // The index lookup lands on the same item FirstOrDefault found, so this reads the
            // first extra_full_status value.
            string statusLine = ExtraInfo[Array.IndexOf(ExtraInfo, ExtraInfo.FirstOrDefault(item => item.RawKey.Equals("extra_full_status")))].Value;
            if (statusLine[0] == ' ')
            {
                statusLine = statusLine.Remove(0, 1);
            }
            var statusArray = statusLine.Split(' ');
            var newStatus = new List<string>();

            Array.ForEach(statusArray, input =>
            {
                // Discarded tokens become empty strings here and are removed after the loop, which
                // keeps the result in the original token order.
                newStatus.Add(
                    input.Contains("fault:")
                        ? ""
                        : input.Contains("output:")
                            ? ""
                            : input.Contains("prealarm:")
                                ? ""
                                : input.Contains("disabled:")
                                    ? ""
                                    : input switch
                                    {
                                        "alarm:burglary" => I18n.Open,
                                        "alarm:water" => I18n.WaterLeak,
                                        _ => App.TranslateCode($"status_{input}", StatusItems.First(item => item.Key.Equals(input)).StatusText),
                                    });
            });

            newStatus.RemoveAll(s=>string.IsNullOrEmpty(s));
            return newStatus.ToArray();
        }

        /// <summary>
        /// Recomputed on every read, because GetFullStatus runs again each time.
        /// </summary>
        public IReadOnlyList<string> FullStatus => GetFullStatus();
        public string FullStatusString => string.Join(", ", FullStatus);

        public IReadOnlyDictionary<string, string> AvailableCommands { get; private set; } = new Dictionary<string, string>();
        public AddressCommands Commands { get; }

        public IReadOnlyDictionary<string, string> AvailableStats { get; private set; } = new Dictionary<string, string>();

        public IReadOnlyDictionary<string, string> UserInfo { get; private set; } = new Dictionary<string, string>();

        public IReadOnlyDictionary<string, string> RawExtraValues { get; private set; } = new Dictionary<string, string>();

        public API.AddressInfo.ExtraInfoItem[] ExtraInfo { get; private set; }

        public IReadOnlyDictionary<string, object> RawConfigValues { get; private set; } = new Dictionary<string, object>();

        public IReadOnlyDictionary<string, object> RawSentValues { get; private set; } = new Dictionary<string, object>();

        public string GetUserInfo(string key) => UserInfo.TryGetValue(key, out string result) ? result : null;

        public string GetRawExtra(string key) => RawExtraValues.TryGetValue(key, out string result) ? result : null;

        public object GetRawConfig(string key) => RawConfigValues.TryGetValue(key, out object result) ? result : null;

        public object GetRawSentConfig(string key) => RawSentValues.TryGetValue(key, out object result) ? result : null;

        /// <summary>
        /// Looks up the raw config value and converts it with Convert.ChangeType in the invariant
        /// culture, so a raw "15" read as int gives 15. A missing key returns false with default. A
        /// failed conversion is logged with the key and raw value and also returns false.
        /// </summary>
        public bool TryGetConfig<T>(string key, out T result)
        {
            if (!RawConfigValues.TryGetValue(key, out object raw))
            {
                result = default;
                return false;
            }

            try
            {
                result = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex)
            {
                X2Log.TrackError(ex, new Dictionary<string, string> { { "Category", "GetConfig" }, { "Key", key }, { "Value", raw.ToString() } });
                result = default;
                return false;
            }
        }

        /// <summary>
        /// Expects the raw value to be a Json.NET JArray and turns it into a List&lt;T&gt;. Any
        /// other raw type fails the cast, which is logged, and the method returns false.
        /// </summary>
        public bool TryGetArrayConfig<T>(string key, out List<T> result)
        {
            if (!RawConfigValues.TryGetValue(key, out object raw))
            {
                result = default;
                return false;
            }

            try
            {
                result = ((Newtonsoft.Json.Linq.JArray)raw).ToObject<List<T>>();
                return true;
            }
            catch (Exception ex)
            {
                X2Log.TrackError(ex, new Dictionary<string, string> { { "Category", "GetConfig" }, { "Key", key }, { "Value", raw.ToString() } });
                result = default;
                return false;
            }
        }
        
        /// <summary>
        /// Folds both a missing key and a failed conversion into the supplied fallback.
        /// </summary>
        public T GetConfigOrDefault<T>(string key, T @default = default)
        {
            return TryGetConfig<T>(key, out T result) ? result : @default;
        }

        public async Task ChangeConfig(string key, object value, bool hw)
        {
            // The value is sent as text in the invariant culture, which TryGetConfig reads back.
            await ChangeConfigs(new Dictionary<string, string>() { { key, Convert.ToString(value, CultureInfo.InvariantCulture) } }, hw);
        }

        /// <summary>
        /// Sends the values to the cloud for this site and address. hw selects hardware rather than
        /// cloud configuration, as the log text shows. The method then awaits Update, so the Raw*
        /// dictionaries are refreshed from the server rather than patched locally.
        /// </summary>
        public async Task ChangeConfigs(Dictionary<string, string> values, bool hw)
        {
            X2Log.WriteLine($"Address.ChangeConfigs {ID} {values} ({(hw ? "Hardware" : "Cloud")})");
            await Cloud.ConfigAddress(Site.ID, ID, values, hw);
            await Update.ExecuteAsync();
        }

        /// <summary>
        /// Null when config_mlt_thresholds is missing or not readable as a string.
        /// </summary>
        public MLTThresholds GetMltThresholds()
        {
            return TryGetConfig<string>("config_mlt_thresholds", out var config) ? MLTThresholds.Parse(config) : null;
        }

        public Drawing Drawing
        {
            get => _drawing;
            // Same reference is a no-op. Otherwise the address leaves the old drawing before
            // joining the new one, so it is never listed under both. Either side may be null.
            private set
            {
                if (ReferenceEquals(value, _drawing))
                {
                    return;
                }
                _drawing?.RemoveAddress(this);
                _drawing = value;
                _drawing?.AddAddress(this);
                OnPropertyChanged(nameof(Drawing));
            }
        }

        /// <summary>
        /// With sync, the cloud call happens first, and the local Drawing only changes after it
        /// completes. If that call throws, the local assignment is not reached. With sync false,
        /// only the local link changes.
        /// </summary>
        public async Task ChangeDrawing(Drawing drawing, bool sync = true)
        {
            if (ReferenceEquals(Drawing, drawing))
            {
                return;
            }
            if (sync)
            {
                await Cloud.ConfigAddressDrawing(Site.ID, ID, drawing.ID);
            }
            Drawing = drawing;
        }

        /// <summary>
        /// Joins the ancestor names and this address's name with " &gt; ", dropping the first name.
        /// For example, if AncestorTree yields A, B, C and Name is S, the result is "B &gt; C &gt;
        /// S". Without a drawing, the result is just Name.
        /// </summary>
        public string GetDrawingTree()
        {
            if (Drawing == null)
            {
                return Name;
            }

            return string.Join(" > ", Drawing.AncestorTree.Select(d => d.Name).Append(Name).Skip(1));
        }

        /// <summary>
        /// Raw zone ID from the last snapshot, kept alongside the Zone object, which is assigned
        /// through the internal setter.
        /// </summary>
        internal string _zoneID;

        public Zone Zone
        {
            get => _zone;
            internal set
            {
                _zone = value;
                OnPropertyChanged(nameof(Zone));
            }
        }

        private Zone _zone;

        /// <summary>
        /// Both virtual areas and Zigbee zones count as zones. Both are recognised from the ID in
        /// Type.
        /// </summary>
        public bool IsZone => Type.Equals(API.DeviceType.ZigbeeArea) || Type.Equals(API.DeviceType.Area);

        public bool ZoneHasNotOkAddresses => IsZone && NotOkAddresses.Count != 0;

        /// <summary>
        /// For a zone, this requires Site.Zones to contain a zone with this address's ID, because
        /// First is used. Non-zones get an empty list.
        /// </summary>
        public IReadOnlyList<Address> NotOkAddresses => IsZone ? Site.Zones.First(zone => zone.ID == ID).NotOkAddresses : Enumerable.Empty<Address>().ToList();

        public IReadOnlyList<Address> GetNotOkAddresses() => !IsZone ? Enumerable.Empty<Address>().ToArray() : Site.Zones.First(zone => zone.ID == ID).NotOkAddresses.ToArray();

        public Model.Stats.ActivitySeries ActivitySeries { get; private set; }

        public Model.Stats.ActivitySeries SecondaryActivitySeries { get; private set; }

        public Model.Stats.StatCollection Stats { get; }

        /// <summary>
        /// Walks today's address log entries in time order and treats an entry as active when its
        /// IntStatus shares a bit with mask. A rise from inactive to active opens an interval, and
        /// the next inactive entry closes it. Example with mask 0x100: entries at 08:00 (0x100),
        /// 08:05 (0x100) and 08:10 (0) give one interval, 08:00 to 08:10. Returns null when there
        /// are no entries at all.
        /// </summary>
        private Model.Stats.ActivitySeries CreateActivitySeries(string key, int mask)
        {
            var computedValues = from addrLogEntry in addrLogEntries
                                 let status = (addrLogEntry.IntStatus & mask) != 0
                                 orderby addrLogEntry.DateTime
                                 select (timestamp: addrLogEntry.DateTime, status);

            var series = new Model.Stats.ActivitySeries() { Key = key, Name = App.TranslateCode(key, key) };

            DateTime? start = default;
            bool any = false;
            
            foreach(var (timestamp, status) in computedValues)
            {
                any = true;
                // Repeated active entries while an interval is open are skipped, so the interval
                // keeps its first start time.
                if (!start.HasValue && status)
                {
                    start = timestamp;
                    continue;
                }
                
                if(start.HasValue && !status)
                {
                    series.Entries.Add(new Model.Stats.ActivitySeries.Entry { From = start.Value, To = timestamp });
                    start = default;
                }
            }

            if(!any)
            {
                return null;
            }

            // An interval still open at the end is closed at LastTimestamp, or at now if there is
            // none. If that end lies before the start, the end of today is used instead, so To is
            // never before From.
            if (start.HasValue)
            {
                var end = LastTimestamp ?? DateTime.Now;
                if(DateTime.Compare(end, start.Value) < 0)
                {
                    end = DateTime.Today.Add(DateTime.MaxValue.TimeOfDay);
                }
                series.Entries.Add(new Model.Stats.ActivitySeries.Entry { From = start.Value, To = end });
            }

            return series;
        }

        /// <summary>
        /// Clears both series first, so a type not listed here ends up with no series. Each case
        /// picks a translation key and a status bit mask for its device type. Smoke devices also
        /// get a secondary Test series, which SmokeSilencedUntil reads.
        /// </summary>
        private void UpdateActivitySeries()
        {
            ActivitySeries = null;
            SecondaryActivitySeries = null;

            switch(Type)
            {
                case API.DeviceType.X2_Motion:
                    ActivitySeries = CreateActivitySeries("Motion", 0x100);
                    break;
                case API.DeviceType.X2_Motion_1:
                    ActivitySeries = CreateActivitySeries("Motion", 0x2);
                    break;
                case API.DeviceType.X2_Door:
                    ActivitySeries = CreateActivitySeries("Open", 0x100);
                    break;
                case API.DeviceType.X2_Door_1:
                    ActivitySeries = CreateActivitySeries("Open", 0x1);
                    break;
                case API.DeviceType.X2_Smoke:
                    ActivitySeries = CreateActivitySeries("Tamper", 0x4);
                    SecondaryActivitySeries = CreateActivitySeries("Test", 0x8);
                    break;
                case API.DeviceType.X2_Vibration:
                    ActivitySeries = CreateActivitySeries("Motion", 0x200);
                    break;
                case API.DeviceType.X2_Climate_1:
                    ActivitySeries = CreateActivitySeries("Tamper", 0x4);
                    break;
                case API.DeviceType.X2_FEPS:
                    ActivitySeries = CreateActivitySeries("Vibration", 0x1);
                    break;
                case API.DeviceType.X2_Input:
                case API.DeviceType.X2_Input_1:
                    // 0xf marks an entry active when any of the low four status bits is set.
                    ActivitySeries = CreateActivitySeries("High", 0xf);
                    break;
                case API.DeviceType.LoraMini_RPT:
                    ActivitySeries = CreateActivitySeries("SirenActive", 0x100);
                    break;
                case API.DeviceType.X2_NanoMotion:
                    ActivitySeries = CreateActivitySeries("Motion", 1);
                    break;
            }
        }

        /// <summary>
        /// addrLogEntries is cut to today's entries on each refresh and feeds the activity series.
        /// logEntries keeps everything merged so far and is exposed as Logs.
        /// </summary>
        private List<API.LogEntry> addrLogEntries = new List<API.LogEntry>();
        private List<API.LogEntry> logEntries = new List<API.LogEntry>();

        public IReadOnlyList<API.LogEntry> Logs => logEntries;

        public LocalizedString CombinedStatusText { get; }
        /// <summary>
        /// Reads the three colours by resource key and starts from the normal colour. A negative
        /// Type with area:disabled gets the error colour. A non-normal status on a positive Type,
        /// Zigbee, GWP or door-like signal gets the ack colour when Acknowledged is 1 and the error
        /// colour otherwise. Failing both, a full status still gets the ack colour.
        /// </summary>
        private Color StatusColor(string normal, string error, string ack)
        {
            bool nonNormalStatus = StatusItems.Any(item => item.Type != API.StatusType.normal);
            Application.Current.Resources.TryGetValue(normal, out object resultNormal);
            Application.Current.Resources.TryGetValue(error, out object resultError);
            Application.Current.Resources.TryGetValue(ack, out object resultAck);
            Color backgroundColor = (Color) resultNormal;

            if((int)Type < 0 && HasStatus("area:disabled"))
            {
                backgroundColor = (Color)resultError;
            }
            else if (nonNormalStatus && ((int)Type > 0 || Type == API.DeviceType.Zigbee || Type == API.DeviceType.GWP || (SignalType?.Contains("door") ?? false)))
            {
                backgroundColor = (Acknowledged == 1) ? (Color)resultAck : (Color)resultError;
            }
            else if (HasFullStatus)
            {
                backgroundColor = (Color)resultAck;
            }
            return backgroundColor;
        }

        public LocalizedString AlarmSilencedText { get; }
        public LocalizedString SmokeSilencedText { get; }

        public Color StatusTextColor => StatusColor("SecondaryText", "ErrorBright", "AckText");

        public Color StatusListTextColor => StatusColor("PrimaryText", "ErrorBright", "AckText");

        /// <summary>
        /// A temperature change counts as worth showing from an absolute value of 3 upward.
        /// TemperatureChangeNotShow is its exact complement.
        /// </summary>
        public bool TemperatureChangeShow => Values.TemperatureChange != null && Math.Abs((float)Values.TemperatureChange.Value) >= 3f;
        public bool TemperatureChangeNotShow => Values.TemperatureChange == null || Math.Abs((float)Values.TemperatureChange.Value) < 3f;

        public bool HumidityFound => GetRawExtra("extra_humidity") != null;

        /// <summary>
        /// Recomputed on every read. The ID markers are tested in this order and win over the extra
        /// info. Otherwise the first ';' field of extra_device_type is parsed as an int and cast,
        /// so "42;1;3" gives (DeviceType)42. A missing, blank or non-numeric field gives Unknown.
        /// </summary>
        public API.DeviceType Type
        {
            get
            {
                if (ID.Contains(".GWP.SIP."))
                    return API.DeviceType.GWP;
                if (ID.Contains(".VIRTUAL.AREA."))
                    return API.DeviceType.Area;
                if (ID.Contains(".ZONE."))
                    return API.DeviceType.ZigbeeArea;
                if (ID.Contains(".00124B"))
                    return API.DeviceType.Zigbee;

                string[] split = GetRawExtra("extra_device_type")?.Split(';');
                string entry = split?.FirstOrDefault();

                return !string.IsNullOrWhiteSpace(entry) && int.TryParse(entry, out int type)
                    ? (API.DeviceType)type
                    : API.DeviceType.Unknown;
            }
        }

        public bool IsMLT => Type == API.DeviceType.X2_MLT;

        /// <summary>
        /// Numeric types 20 through 31, inclusive, plus NanoMotion.
        /// </summary>
        public bool IsNano2 => (int)Type >= 20 && (int)Type <= 31 || Type == API.DeviceType.X2_NanoMotion;

        public bool IsType(params API.DeviceType[] types) => types.Contains(Type);

        /// <summary>
        /// Needs at least six ';' fields in extra_device_type. Fields 1 and 2 form the version, and
        /// fields 3 to 5 form a date whose two-digit year is prefixed with "20". Example:
        /// "5;1;3;21;4;9" gives "v1.3 (2021-04-09)". Non-numeric fields read as 0.
        /// </summary>
        public string VersionString
        {
            get
            {
                int[] values = (GetRawExtra("extra_device_type") ?? "")
                    .Split(';')
                    .Select(text => int.TryParse(text, out int i) ? i : 0)
                    .ToArray();

                return values.Length < 6
                    ? ""
                    : $"v{values[1]}.{values[2]} (20{values[3]:D2}-{values[4]:D2}-{values[5]:D2})";
            }
        }

        /// <summary>
        /// Group 1 captures a number made of digits, dots and minus signs. Group 2 captures a date
        /// and time joined by a space or T, with an optional trailing Z.
        /// </summary>
        private static readonly Regex RAW_TEMP_REGEX = new Regex("^([0-9.\\-]+);([0-9]{4}-[0-9]{2}-[0-9]{2}[ T][0-9]{2}.[0-9]{2}.[0-9]{2}Z?)$");

        /// <summary>
        /// These flags are stored as config strings and are on only when the value is exactly "1".
        /// </summary>
        public bool IsOutside => TryGetConfig("config_outdoor_unit", out string value) && value == "1";

        public bool IsExcludedFromAnalysis => TryGetConfig("config_exclude_analyze", out string value) && value == "1";

        /// <summary>
        /// Adds config_alarm_delay_time minutes to the end of the last primary activity interval.
        /// Example: an interval ending at 10:00 with 30 minutes gives 10:30, and null once 10:30
        /// has passed. Also null without the config or without any interval.
        /// </summary>
        public DateTime? AlarmSilencedUntil
        {
            get
            {
                if (!TryGetConfig("config_alarm_delay_time", out int minutes))
                {
                    return default;
                }

                DateTime? lastAlarmTime = (ActivitySeries?.Entries.LastOrDefault())?.To;

                if (!lastAlarmTime.HasValue)
                {
                    return default;
                }

                DateTime until = lastAlarmTime.Value.AddMinutes(minutes);

                if (until < DateTime.Now)
                {
                    return default;
                }

                return until;
            }
        }

        public bool IsAlarmSilenced => AlarmSilencedUntil.HasValue;

        public bool IsSmoke => Type == API.DeviceType.X2_Smoke;

        /// <summary>
        /// Only for smoke devices. It is 10 minutes after the start of the last Test interval, and
        /// null once that time has passed or when there is no interval.
        /// </summary>
        public DateTime? SmokeSilencedUntil
        {
            get
            {
                if (!IsSmoke)
                {
                    return default;
                }

                DateTime? lastSmokeTime = (SecondaryActivitySeries?.Entries.LastOrDefault())?.From;

                if (!lastSmokeTime.HasValue)
                {
                    return default;
                }

                var until = lastSmokeTime.Value.AddMinutes(10);

                if (until < DateTime.Now)
                {
                    return default;
                }

                return until;
            }
        }

        public bool IsSmokeSilenced => SmokeSilencedUntil.HasValue;

        public AsyncCommand Update { get; }

        /// <summary>
        /// Site is assigned after the chained constructor returns, so Site is still null while that
        /// constructor runs. The lambdas created there read Site only when they are evaluated
        /// later.
        /// </summary>
        public Address(Site site, API.AddressInfo addressInfo) : this(site.Cloud, addressInfo)
        {
            Site = site;
        }
        /// <summary>
        /// Sets identity, ExtraInfo and the helper objects only. Status, configs, logs and System
        /// keep their defaults until the first UpdateFrom.
        /// </summary>
        public Address(API.Cloud cloud, API.AddressInfo addressInfo) : base(cloud)
        {
            ID = addressInfo.ID;
            CustomerID = addressInfo.CustomerID;
            Name = addressInfo.Name;
            ExtraInfo = addressInfo.ExtraInfo;
            Commands = new AddressCommands(this);
            Values = new AddressValues(this);
            Configs = new AddressConfigs(this);
            Stats = new Model.Stats.StatCollection(this);
            Update = new AsyncCommand(DoUpdate);
            // Evaluated lazily. It joins the translated texts of all status items. An
            // acknowledged, non-"Normal" status on a positive Type without a disabled item gets an
            // acknowledged suffix. Otherwise a plain "Normal" text is replaced by the full-status
            // list when one exists.
            CombinedStatusText = new LocalizedString(() =>
            {
                string text = string.Join(", ", StatusItems.Select(item => App.TranslateCode($"status_{item.Key}", item.StatusText)));
                if (Acknowledged == 1 && text != "Normal" && Type > 0 && !HasStatus(API.StatusType.disabled))
                {
                    text += $" ({I18n.AcknowledgedOK})";
                }
                else if (HasNotNormalStatus && text == "Normal" && text != "")
                {
                    text = FullStatusString;
                }
                return text;
            });
            AlarmSilencedText = new LocalizedString(() => IsAlarmSilenced ? string.Format(I18n.AlarmSilenced, AlarmSilencedUntil) : null);
            SmokeSilencedText = new LocalizedString(() => IsSmokeSilenced ? string.Format(I18n.SmokeSilenced, SmokeSilencedUntil) : null);
        }

        /// <summary>
        /// The helpers' TrySubscribe calls run before any field is replaced from the new snapshot.
        /// </summary>
        internal void UpdateFrom(API.AddressInfo addressInfo)
        {
            Commands.TrySubscribe(false);
            Values.TrySubscribe(false);
            Configs.TrySubscribe(false);

            Name = addressInfo.Name;
            ExtraInfo = addressInfo.ExtraInfo;
            // Without a System value from the API, the third dot-separated segment of the ID is
            // used, so "a.b.C.d" gives "C". This needs at least three segments.
            System = !string.IsNullOrWhiteSpace(addressInfo.System) ? addressInfo.System : ID.Split('.')[2];
            SystemName = addressInfo.SystemName;
            SignalType = addressInfo.SignalType;
            TxCounter = addressInfo.TxCounter;
            Acknowledged = addressInfo.Acknowledged;
            // Parsed in the invariant culture, normalised to UTC and then shown in local time. An
            // unparseable or missing value gives null.
            LastTimestamp = DateTime.TryParse(addressInfo.LastTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var ts) ? ts.ToLocalTime() : (DateTime?)default;
            StatusItems = addressInfo.StatusList ?? Array.Empty<API.StatusItem>();
            // Keyed by command name, so command names in the snapshot must be unique for
            // ToDictionary to succeed.
            Dictionary<string, string> availableCommands = addressInfo.CommandList?.ToDictionary(item => item.Command, item => App.TranslateCode(item.Command, item.CommandText)) ?? new Dictionary<string, string>();
            UserInfo = addressInfo.UserInfo ?? new Dictionary<string, string>();
            RawExtraValues = addressInfo.ExtraInfo?.ToDictionary(item => item.RawKey, item => item.Value) ?? new Dictionary<string, string>();
            RawConfigValues = addressInfo.ConfigInfo ?? new Dictionary<string, object>();
            RawSentValues = addressInfo.ConfigSent ?? new Dictionary<string, object>();

            // Goes through the Drawing setter, so the address moves between drawings. If the
            // drawing is not found, it is detached.
            Drawing = Site?.FindDrawing(addressInfo.DrawingID);
            _zoneID = addressInfo.ZoneID;

            AvailableStats = addressInfo.AvailableStatsList?.ToDictionary(item => item.StatInfo, item => App.TranslateCode(item.StatInfo, item.StatInfoText)) ?? new Dictionary<string, string>();

            if (addressInfo.RawStats.Series != null)
            {
                foreach (var stat in addressInfo.RawStats.Series)
                {
                    Stats.UpdateFrom(stat);
                }
            }

            // Merges with the stored entries and keeps only those dated today. This must run
            // before UpdateActivitySeries, which reads addrLogEntries.
            addrLogEntries = API.LogEntry.Merge(addrLogEntries, addressInfo.AdrLogs.Logs).Where(entry => entry.DateTime.Date == DateTime.Today.Date).ToList();
            UpdateActivitySeries();

            // Unlike the address log, this merged log is not limited to today.
            logEntries = API.LogEntry.Merge(Logs, addressInfo.Logs.Logs).ToList();

            // Staff and admin users get extra local commands. They are added before
            // AvailableCommands is published, so readers never see a half-built dictionary.
            if (App.Current.Context.User.HasAnyRight(API.Right.TECH_STAFF, API.Right.ADMIN))
            {
                if (IsNano2)
                {
                    availableCommands["install_mode"] = I18n.InstallModeText;
                }
                if (Type == API.DeviceType.X2_AirFlow || Type == API.DeviceType.X2_WaterLevel)
                {
                    availableCommands["calibration_mode"] = I18n.CalibrationModeText;
                }
            }


            AvailableCommands = availableCommands;
            // A null property name is passed, covering every derived property at once.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// For a zone, the site's address refresh is started too, but it is not awaited. The
        /// fetched snapshot is then applied through UpdateFrom.
        /// </summary>
        private async Task DoUpdate()
        {
            if (IsZone)
            {
                Site.UpdateAddresses.Execute();
            }
            UpdateFrom(await Cloud.FetchAddress(Site.ID, ID));
        }

        public AddressValues Values { get; }

        public AddressConfigs Configs { get; }

        /// <summary>
        /// Disposes the three helper objects created in the constructor.
        /// </summary>
        public override void Dispose()
        {
            Commands.Dispose();
            Values.Dispose();
            Configs.Dispose();
        }
    }
}
