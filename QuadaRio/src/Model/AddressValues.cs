/*
 * Builds display entries (ValueEntry: key, formatted text, icon, and sometimes a timestamp or
 * numeric value) for one Address, from its raw extra strings, configs, stats, system name and user
 * info. The constructor subscribes this instance to ChangeSignalService for its address, each
 * signal queues a change for it, and Dispose unsubscribes. The grouped lists (input, common, tech,
 * gateway, user info, other) enumerate the individual entry properties through the Yield*
 * iterators and pass them through Filter. Every property is recomputed from the address on each
 * read, and nothing is cached between reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.Model.Stats;
using QuadaRio.API;
using System.Globalization;

namespace QuadaRio.Model
{
    /// <summary>
    /// Gathers value entries given an address as a data source.
    /// </summary>
    public class AddressValues: ModelObject, IChangeSignalResponder
    {
        /// <summary>
        /// The single data source, set once in the constructor; every entry below reads from it on
        /// each access.
        /// </summary>
        public Address Address { get; }

        /// <summary>
        /// The base is built from the address's Cloud, and subscribing is forced because a fresh
        /// instance has not yet registered with ChangeSignalService.
        /// </summary>
        public AddressValues(Address address): base(address.Cloud)
        {
            Address = address;
            TrySubscribe(true);
        }

        /// <summary>
        /// Subscribes only when forced or when the disposed flag is set, then clears the flag, so a
        /// repeated unforced call does not register this instance a second time.
        /// </summary>
        public void TrySubscribe(bool force = false)
        {
            if (disposed || force)
            {
                ChangeSignalService.Subscribe(Address, this);
                disposed = false;
            }
        }

        /// <summary>
        /// Ignores both the source and the list of changed keys: any signal for the address queues
        /// one change for this whole object, with no change list.
        /// </summary>
        public void OnChangeSignaled(object source, string[] changes)
        {
            ChangeSignalService.QueueChange(this, null);
        }

        /// <summary>
        /// Common path for plain extras: the raw value is returned as is or through format, with an
        /// explicit icon taking priority over OtherIcons and an empty icon as the last fallback.
        /// Null, empty or whitespace values give null, so format never sees a blank string.
        /// </summary>
        private ValueEntry GetExtraEntry(string key, string icon = null, Func<string, string> format = null)
        {
            var rawValue = Address.GetRawExtra(key);
            // Looked up even when the value turns out blank, because the icon is resolved before
            // the blank check.
            var actualIcon = icon ?? (OtherIcons.TryGetValue(key, out var icoString) ? icoString : "");
            if (!string.IsNullOrWhiteSpace(rawValue))
            {
                return new ValueEntry(key, format != null ? format(rawValue) : rawValue, actualIcon);
            }
            return null;
        }

        /// <summary>
        /// The list of keys that identify an entry as an input entry.
        /// </summary>
        public IEnumerable<ValueEntry> InputEntries => YieldInputEntries().Filter();

        /// <summary>
        /// The content depends on Address.IsMLT; see YieldCommonEntries.
        /// </summary>
        public IEnumerable<ValueEntry> CommonEntries => YieldCommonEntries().Filter();

        /// <summary>
        /// Enumerating this runs ComputePollRate, which scans the temperature stats, so each read
        /// has a cost proportional to the stored points.
        /// </summary>
        public IEnumerable<ValueEntry> TechEntries => YieldTechEntries().Filter();

        /// <summary>
        /// The list of keys that are specific to the Gateway node.
        /// </summary>
        public IEnumerable<ValueEntry> GatewayEntries => YieldGatewayEntries().Filter();

        /// <summary>
        /// Unlike the other groups, these keys are not fed into the known set of OtherEntries.
        /// </summary>
        public IEnumerable<ValueEntry> UserInfoEntries => YieldUserInfoEntries().Filter();

        /// <summary>
        /// Keys that don't match anything else
        /// </summary>
        public IEnumerable<ValueEntry> OtherEntries
        {
            get
            {
                // Known keys come from the entries actually produced, so a raw extra counts as
                // known only when an entry with the same key exists. Synthetic keys such as
                // last_timestamp, address_id, PollRate and SystemName do not match raw extras, and
                // a fallback Temperature entry claims extra_temperature rather than
                // extra_raw_temp.
                var known = YieldInputEntries().Concat(YieldCommonEntries()).Concat(YieldTechEntries()).Concat(YieldGatewayEntries()).Filter().Select((e) => e.Key).ToArray();
                // Each remaining raw pair gets a translated name from App.TranslateCode. Entries
                // with an empty translated name, a known key or an IgnoreKeys key are dropped, and
                // the rest are sorted by that translated name, not by key.
                return Address.RawExtraValues
                    .Select((pair) => new ValueEntry(pair.Key, pair.Value, OtherIcons.TryGetValue(pair.Key, out var icon) ? icon : "", App.TranslateCode(pair.Key), pair.Value))
                    .Filter()
                    .Where((e) => !string.IsNullOrEmpty(e.Name) && !known.Contains(e.Key) && !IgnoreKeys.Contains(e.Key))
                    .OrderBy((e) => e.Name);
            }
        }

        /// <summary>
        /// These keys are hidden only from OtherEntries; getters that read them directly, such as
        /// LastConfigTime, are unaffected.
        /// </summary>
        private static readonly string[] IgnoreKeys = new string[]
        {
            "extra_last_config_time", "extra_last_bw", "extra_last_cr", "extra_mac_address"
        };

        /// <summary>
        /// Icon per raw extra key, used by OtherEntries and as the GetExtraEntry fallback when no
        /// icon argument is given; keys without an entry get an empty icon.
        /// </summary>
        private static readonly Dictionary<string, string> OtherIcons = new Dictionary<string, string>()
        {
            { "extra_device_type", "\uF1E6" },
            { "extra_device_info", "\uF126" },
            { "extra_serial_number", "\uF02A" },
            { "extra_manufacturer", "\uF275" },
            { "extra_meter_status", "\uF129" },
            { "extra_eui", "\uF2C2" },
            { "extra_meter_type", "\uF1E6" },
            { "extra_motion_light", "\uF0EB" },
            { "extra_resends", "\uF2F9" },
            { "extra_power", "\uF1E6" },
            { "extra_refpulsecount_1", "#" },
            { "extra_refpulsecount_2", "#" },
            { "extra_totalpulsecount_1", "#" },
            { "extra_totalpulsecount_2", "#" },
            { "extra_analogval_1", "\uE289" },
            { "extra_analogval_2", "\uE289" },
            { "extra_last_config_time", "\uF017" },
            { "extra_last_freq", "\uF7C0" },
            { "extra_last_ch", "\uF7C0" },
            { "extra_last_sf", "\uF7C0" },
            { "extra_rssi", "\uF012" },
            { "extra_last_upload", "\uF0EE" },
            { "extra_upload_pending", "\uF093" },
            { "extra_mlt_rms_vel", "\uF625" },
            { "extra_mlt_x_rms_vel", "\uF625" },
            { "extra_mlt_y_rms_vel", "\uF625" },
            { "extra_mlt_z_rms_vel", "\uF625" },
            { "extra_mlt_rms_acc", "\uF050" },
            { "extra_mlt_x_rms_acc", "\uF050" },
            { "extra_mlt_y_rms_acc", "\uF050" },
            { "extra_mlt_z_rms_acc", "\uF050" },
            { "extra_mlt_peak_acc", "\uF201" },
            { "extra_mlt_x_peak_acc", "\uF201" },
            { "extra_mlt_y_peak_acc", "\uF201" },
            { "extra_mlt_z_peak_acc", "\uF201" },
            { "extra_mlt_blocked", "\uF05E" },
            { "extra_mlt_pending", "\uF017" },
        };

        /// <summary>
        /// Fixed order, and any of these may be null when the address lacks the value.
        /// </summary>
        protected IEnumerable<ValueEntry> YieldInputEntries()
        {
            yield return Temperature;
            yield return Humidity;
            yield return Pressure;
            yield return Vapour;
            yield return VapourDiff;
        }

        /// <summary>
        /// MLT addresses get vibration, pending and upload values. For other addresses, Pressure,
        /// Vapour and VapourDiff appear here as well as in the input group, so those keys are in
        /// the known set whichever group produced them.
        /// </summary>
        protected IEnumerable<ValueEntry> YieldCommonEntries()
        {
            if (Address.IsMLT)
            {
                yield return MLTXRMSVelocity;
                yield return MLTYRMSVelocity;
                yield return MLTZRMSVelocity;
                yield return MLTZRMSAcceleration;
                yield return MLTZZeroToPeak;
                yield return Temperature;
                yield return Timestamp;
                yield return MLTPending;
                yield return LastUploadTimestamp;
                yield return Battery;
            }
            else
            {
                // Timestamp comes first, and it is null when the address has neither a temperature
                // timestamp nor a LastTimestamp.
                yield return Timestamp;
                yield return Zone;
                yield return DoorInfo;
                yield return CardNr;
                yield return CardName;
                yield return Energy;
                yield return WaterTotal;
                yield return WaterVolume;
                yield return TemperatureExt;
                yield return HumidityExt;
                yield return VOC;
                yield return CO2;
                yield return Pressure;
                yield return Vapour;
                yield return VapourDiff;
                yield return Battery;
                yield return PowerStatus;
            }
        }

        /// <summary>
        /// ID is always produced, DeviceType is skipped for GWP and Area addresses, and TxCounter
        /// and the poll rate may be null.
        /// </summary>
        protected IEnumerable<ValueEntry> YieldTechEntries()
        {
            yield return ID;
            if (!Address.IsType(API.DeviceType.GWP, API.DeviceType.Area))
            {
                yield return DeviceType;
            }
            yield return TxCounter;
            yield return ComputePollRate();
        }

        /// <summary>
        /// Area addresses yield nothing here; every other type gets one entry per system name part.
        /// </summary>
        protected IEnumerable<ValueEntry> YieldGatewayEntries()
        {
            if (!Address.IsType(API.DeviceType.Area))
            {
                foreach (var entry in YieldSystemNames())
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Attempts to extract a timestamp value to give the last significant
        /// update received on the address.
        /// </summary>
        public ValueEntry Timestamp
        {
            get
            {
                // Reuses the display string of the temperature timestamp, falling back to
                // LastTimestamp, so both missing means no entry.
                string dt = TemperatureTimestamp;
                if (dt is null)
                {
                    return null;
                }
                // The age in parentheses is appended only when both strings are non-empty,
                // avoiding a dangling "()".
                if (dt.Length > 0 && TimeSincePoll.Length > 0)
                {
                    dt = dt + " (" + TimeSincePoll + ")";
                }
                return new ValueEntry("last_timestamp", dt, "\uF017");
            }
        }

        /// <summary>
        /// Always produced, even when the ID is null or empty.
        /// </summary>
        public ValueEntry ID => new ValueEntry("address_id", Address.ID, "\uF2C2");

        /// <summary>
        /// Zone can be null, in which case the entry carries a null value rather than being
        /// omitted.
        /// </summary>
        public ValueEntry Zone => new ValueEntry("Zone", Address.Zone?.Name, "\uF5FD");

        public ValueEntry TxCounter
        {
            get
            {
                // A zero counter is treated as no counter at all.
                if (Address.TxCounter != 0)
                {
                    return new ValueEntry("tx_counter", Address.TxCounter.ToString(), "#");
                }
                else
                {
                    return null;
                }
            }
        }

        public ValueEntry DeviceType
        {
            get
            {
                // A non-blank extra_product replaces the built value. Otherwise underscores in the
                // type name become spaces, so X2_MLT reads "X2 MLT" followed by a space and the
                // version string.
                var rawValue = Address.GetRawExtra("extra_product");
                var value = Address.Type.ToString().Replace('_', ' ') + " " + Address.VersionString;
                if (!string.IsNullOrWhiteSpace(rawValue))
                {
                    value = rawValue;
                }
                return new ValueEntry("extra_device_type", value, "\uF126");
            }
        }

        public ValueEntry DoorInfo => GetExtraEntry("extra_door_info", "\uF52B");
        public ValueEntry CardNr => GetExtraEntry("extra_card_nr", "\uF2C2");
        public ValueEntry CardName => GetExtraEntry("extra_card_name", "\uF2C2");
        /// <summary>
        /// The offset config is added to the meter reading. The formatter expects the raw value to
        /// end in a four-character suffix: "12.5 kWh" loses " kWh", parses as 12.5 with the
        /// invariant culture, and with an offset of 100 prints "112.5 kWh".
        /// </summary>
        public ValueEntry Energy
        {
            get
            {
                // The result of the lookup is not checked, so offset keeps whatever TryGetConfig
                // left in it.
                Address.TryGetConfig("config_meter_offset", out double offset);
                return GetExtraEntry("extra_energy", "\uF0E7", (string s) =>
                {
                    return $"{float.Parse(s.Substring(0, s.Length - 4), CultureInfo.InvariantCulture) + offset:N1} kWh";
                });
            }
        }
        public ValueEntry WaterTotal
        {
            get
            {
                // The configured offset is scaled by 1000 before being added in litres; without
                // the config it keeps whatever TryGetConfig left in it.
                if (Address.TryGetConfig("config_meter_offset", out double offset))
                {
                    offset *= 1000.0;
                }
                // The last two characters are stripped: "350 L" becomes 350, and with an offset
                // config of 1.5 (1500 after scaling) it prints 1,850 L. N0 uses the current
                // culture's group separator.
                return GetExtraEntry("extra_water_total", "\uE005", (s) =>
                {
                    return $"{float.Parse(s.Substring(0, s.Length - 2), CultureInfo.InvariantCulture) + offset:N0} L";
                });
            }
        }
        public ValueEntry WaterVolume => GetExtraEntry("extra_water_volume", "\uE005");
        public ValueEntry TemperatureExt => GetExtraEntry("extra_temperature_external", "\uF2C9");
        public ValueEntry HumidityExt => GetExtraEntry("extra_humidity_external", "\uF043");
        public ValueEntry Pressure => GetExtraEntry("extra_pressure", "\uF78C");
        public ValueEntry Power => GetExtraEntry("extra_power", "\uF1E6");
        public ValueEntry Battery => GetExtraEntry("extra_battery", "\uF241");
        public ValueEntry VOC => GetExtraEntry("extra_voc", "\uF75F");
        /// <summary>
        /// The exact string "0 ppm" is treated as no reading; any other spelling of zero still
        /// produces an entry.
        /// </summary>
        public ValueEntry CO2
        {
            get
            {
                var value = GetExtraEntry("extra_co2", "\uF75F");
                if (value == null || value.StringValue == "0 ppm")
                {
                    return null;
                }
                return value;
            }
        }

        /// <summary>
        /// Splits the system name on ';' into parts. A null name yields nothing, while an empty
        /// string yields one entry with an empty value, because Split returns one empty part.
        /// </summary>
        public IEnumerable<ValueEntry> YieldSystemNames()
        {
            string[] systemNameParts = Address.SystemName?.Split(';') ?? new string[0];
            foreach (string systemNamePart in systemNameParts)
            {
                // Either separator counts, so "A*B=T" gives three pieces: A, B and T.
                string[] systemNamePair = systemNamePart.Split('*', '=');
                // Three pieces means name, detail and a timestamp; any other count is shown
                // verbatim without a timestamp.
                if (systemNamePair.Length == 3)
                {
                    // RoundtripKind keeps a trailing Z as UTC, and ToLocalTime converts it. A
                    // string that is not a valid date throws here while the sequence is being
                    // enumerated.
                    DateTime timestamp = DateTime
                        .Parse(systemNamePair[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                        .ToLocalTime();

                    // Produces "A (B, T)", with T shown in local time through ToInvariantString.
                    var subvalue = systemNamePair[0] + " (" + systemNamePair[1] + ", " + timestamp.ToInvariantString() + ")";
                    yield return new ValueEntry("SystemName", subvalue, "\uF519", timestamp: timestamp);
                }
                else
                {
                    yield return new ValueEntry("SystemName", systemNamePart, "\uF519");
                }
            }
        }

        /// <summary>
        /// Estimates how many poll slots over the last whole days received a temperature point.
        /// Poll time is in minutes, defaulting to 180 unless config_polltime is set, and the window
        /// is 6 days when the poll time exceeds 30 minutes and 3 days otherwise.
        /// </summary>
        public ValueEntry ComputePollRate()
        {
            double pollTime = 180;
            if (Address.TryGetConfig("config_polltime", out double configPollTime))
            {
                pollTime = configPollTime;
            }

            // Example: with the default 180 minutes the window is 6 days, giving 6 × 1440 / 180 =
            // 48 slots.
            int numExpectedDays = pollTime > 30 ? 6 : 3;
            // DateTime.Today is midnight, so the current partial day is never counted and the last
            // slot must end at or before midnight.
            var today = DateTime.Today;
            var all = today.AddDays(-numExpectedDays);
            var temp = Address.Stats["extra_raw_temp"];
            // No temperature stats means no rate can be computed, so no entry is produced.
            if (temp == null)
            {
                return null;
            }

            int numExpected = 0;
            int numActual = 0;
            DateTime interval_start = all;
            DateTime interval_stop = interval_start.AddMinutes(pollTime);
            // The pollTime > 0 guard stops a zero or negative config from looping forever; such
            // values leave numExpected at 0 and return null.
            while (pollTime > 0 && interval_stop <= today)
            {
                numExpected++;
                // Both ends are inclusive, so a point landing exactly on a boundary satisfies two
                // neighbouring slots. Each slot scans all points again.
                if (temp.AllPoints.Any(pt => pt.DT >= interval_start && pt.DT <= interval_stop))
                {
                    numActual++;
                }
                interval_start = interval_stop;
                interval_stop = interval_start.AddMinutes(pollTime);
            }

            if (numExpected == 0)
            {
                return null;
            }

            // Example: 36 slots with data out of 48 gives 75, shown as "6 days - 36 of 48 (75%)",
            // with the word for days taken from I18n.
            double ratio = ((double)(100 * numActual) / (double)numExpected);
            string str = $"{numExpectedDays} {I18n.days} - {numActual} of {numExpected} ({ratio:F0}%)";
            return new ValueEntry("PollRate", str, "%");
        }

        /// <summary>
        /// Prefers extra_raw_temp in the form "number;timestamp", which gives a timestamped entry
        /// with a numeric value. Otherwise it falls back to the plain extra_temperature string,
        /// which has no timestamp and no numeric value.
        /// </summary>
        public ValueEntry Temperature
        {
            get
            {
                string raw_value = Address.GetRawExtra("extra_raw_temp");
                // A missing raw value is matched as an empty string, which fails and takes the
                // fallback.
                Match m = RAW_TEMP_REGEX.Match(raw_value ?? "");
                if (!m.Success)
                {
                    return GetExtraEntry("extra_temperature", "\uF2C9");
                }

                float value = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // Without a trailing Z the parsed kind is unspecified, and ToLocalTime then treats
                // the time as UTC.
                DateTime timestamp = DateTime
                    .Parse(m.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    .ToLocalTime();

                // Example: "21.46;" followed by a timestamp prints "21.5 °C" (0.0 format, current
                // culture) and keeps 21.46 as the numeric value.
                return new ValueEntry("extra_raw_temp", $"{value:0.0} °C", "\uF2C9", timestamp: timestamp, value: value);
            }
        }

        /// <summary>
        /// Reads through Address.Values rather than this instance, and is false for MLT addresses
        /// even when a temperature exists.
        /// </summary>
        public bool ShowTemperature => Address.Values.Temperature != null && !Address.IsMLT;

        /// <summary>
        /// How long since the address showed an update.
        /// </summary>
        public string TimeSincePoll => (DateTime.Now - (Address.Values.Temperature?.Timestamp ?? Address.LastTimestamp))?.
                                            ToHumanDisplayString();

        /// <summary>
        /// Returns an empty string when extra_last_config_time is missing or does not parse with
        /// the current culture. When config_master_polltime parses, it returns the age, or the
        /// invariant timestamp if the age string is empty; otherwise it returns only the long
        /// time-of-day form.
        /// </summary>
        public string LastConfigTime
        {
            get
            {
                if (Address.GetRawExtra("extra_last_config_time") is string str &&
                    DateTime.TryParse(str, out DateTime dt))
                {
                    if (Address.GetRawConfig("config_master_polltime") is string masterPolltimeStr &&
                        double.TryParse(masterPolltimeStr, NumberStyles.Number, CultureInfo.InvariantCulture, out double masterPolltime))
                    {
                        string age = (DateTime.Now - dt.ToLocalTime()).ToHumanDisplayString();
                        if (!string.IsNullOrEmpty(age))
                        {
                            return age;
                        }
                        return dt.ToInvariantString();
                    }
                    return dt.ToLongTimeString();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// How much time is left before the next poll time.
        /// </summary>
        public string NextConfigTime
        {
            get
            {
                // Only meaningful while configs are pending; otherwise nothing is shown.
                if (!Address.Configs.HasPending)
                {
                    return null;
                }

                // The reference time is the temperature timestamp, falling back to LastTimestamp.
                // The poll time must parse as whole minutes, so a value like "180.5" gives null.
                if ((Address.Values.Temperature?.Timestamp ?? Address.LastTimestamp) is DateTime lastTs &&
                    (Address.GetRawConfig("config_polltime") is string configPollTimeStr) &&
                    int.TryParse(configPollTimeStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int pollTime))
                {
                    // Example: last update at 10:00 with a 60-minute poll gives 11:00. At 10:20
                    // the remaining 40 minutes are formatted; after 11:00 the updated text is
                    // returned instead.
                    var nextPollTime = lastTs + TimeSpan.FromMinutes(pollTime);
                    if (nextPollTime > DateTime.Now)
                    {
                        var timeRemainingHuman = (nextPollTime - DateTime.Now).ToHumanDisplayString();
                        if (timeRemainingHuman == string.Empty)
                        {
                            //the new config value has probably not been communicated by the meter yet
                            //but we are also not very far off in time
                            return null;
                        }

                        return string.Format(I18n.AddressConfigUpdateTime, timeRemainingHuman);
                    }
                    else
                    {
                        //the meter should have been updated by now, 
                        //but we havent got any further information about it.
                        return I18n.AddressConfigUpdated;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Null only when there is neither a temperature timestamp nor a LastTimestamp; Timestamp
        /// and TimeSincePoll build on this same choice of source.
        /// </summary>
        public string TemperatureTimestamp => (Address.Values.Temperature?.Timestamp ?? Address.LastTimestamp)?.
                                                    ToHumanDisplayString(verbose: true);

        /// <summary>
        /// Gets the value showing the last temperature change.
        /// </summary>
        public ValueEntry TemperatureChange
        {
            // Needs both extra_temp_change and extra_raw_temp in "number;timestamp" form; if
            // either is missing or malformed there is no entry. The current temperature is used
            // only for its timestamp.
            get
            {
                string raw_value = Address.GetRawExtra("extra_temp_change");
                string raw_curr_temp = Address.GetRawExtra("extra_raw_temp");
                Match m = RAW_TEMP_REGEX.Match(raw_value ?? "");
                if (!m.Success)
                {
                    return null;
                }

                Match m2 = RAW_TEMP_REGEX.Match(raw_curr_temp ?? "");
                if (!m2.Success)
                {
                    return null;
                }

                float value = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                DateTime timestamp = DateTime
                    .Parse(m.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    .ToLocalTime();
                DateTime currTimestamp = DateTime
                    .Parse(m2.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    .ToLocalTime();

                // A change timestamp in the future gives a negative delta, which falls into the
                // seconds branch as a negative count.
                TimeSpan delta = DateTime.Now - timestamp;

                string timestampStr;
                // Each unit is truncated, not rounded, so 90 minutes shows "1 h" and 47 hours
                // shows "1 d".
                if (delta.TotalMinutes < 1)
                {
                    timestampStr = $"{(int)delta.TotalSeconds} s";
                }
                else if (delta.TotalHours < 1)
                {
                    timestampStr = $"{(int)delta.TotalMinutes} min";
                }
                else if (delta.TotalDays < 1)
                {
                    timestampStr = $"{(int)delta.TotalHours} h";
                }
                else
                {
                    timestampStr = $"{(int)delta.TotalDays} d";
                }

                // The age is shown only when the change was recorded at a different time from the
                // current reading.
                if (timestamp != currTimestamp)
                {
                    // value.ToString uses the current culture and full float precision, unlike the
                    // fixed 0.0 format in Temperature.
                    timestampStr = value.ToString() + " °C (" + timestampStr + ")";
                }
                else
                {
                    timestampStr = value.ToString() + " °C";
                }

                // Only positive changes get a "+", since negatives already carry "-" and zero
                // stays unsigned. Example: 0.5 two and a half hours ago gives "+0.5 °C (2 h)".
                if (value > 0)
                {
                    timestampStr = "+" + timestampStr;
                }

                return new ValueEntry("extra_temp_change", timestampStr ?? "", "\uF2C9", timestamp: timestamp, value: value);
            }
        }

        /// <summary>
        /// Unlike GetExtraEntry, only a null value is skipped, so an empty or whitespace humidity
        /// still produces an entry.
        /// </summary>
        public ValueEntry Humidity
        {
            get
            {
                var value = Address.GetRawExtra("extra_humidity");
                return (value == null) ? null : new ValueEntry("extra_humidity", value, "\uF043");
            }
        }

        /// <summary>
        /// True only for the X2_MLT type, independent of IsMLT.
        /// </summary>
        public bool ShowRMS => Address.Type == API.DeviceType.X2_MLT;

        /// <summary>
        /// Like Humidity, only null is skipped, and the value keeps its raw unit text.
        /// </summary>
        private ValueEntry GetMLTRMSVelocity(string key)
        {
            var value = Address.GetRawExtra(key);
            return (value == null) ? null : new ValueEntry(key, value, "\uF625");
        }

        /// <summary>
        /// "^2" becomes "²", so a raw " m/s^2" suffix ends up five characters long, which the
        /// merged acceleration properties rely on.
        /// </summary>
        private ValueEntry GetMLTRMSAcceleration(string key)
        {
            var value = Address.GetRawExtra(key);
            return (value == null) ? null : new ValueEntry(key, value.Replace("^2", "²"), "\uF050");
        }

        /// <summary>
        /// Same conversion as acceleration, with a different icon.
        /// </summary>
        private ValueEntry GetMLTZeroToPeak(string key)
        {
            var value = Address.GetRawExtra(key);
            return (value == null) ? null : new ValueEntry(key, value.Replace("^2", "²"), "\uF201");
        }

        public ValueEntry MLTRMSVelocityMerged
        {
            get
            {
                // Returns null when any of the three axes is missing, since each axis is needed
                // below.
                if (MLTXRMSVelocity == null || MLTYRMSVelocity == null || MLTZRMSVelocity == null)
                {
                    return null;
                }

                // Each axis property is read again here, so the address is queried twice per axis.
                string valueX = MLTXRMSVelocity.StringValue;
                string valueY = MLTYRMSVelocity.StringValue;
                string valueZ = MLTZRMSVelocity.StringValue;

                // Drops a five-character unit from each axis: "1.2 mm/s", "0.8 mm/s" and "3.1
                // mm/s" become "1.2, 0.8, 3.1 mm/s". A value shorter than five characters throws.
                var value = valueX.Substring(0, valueX.Length - 5) + ", " + valueY.Substring(0, valueY.Length - 5) + ", " + valueZ.Substring(0, valueZ.Length - 5) + " mm/s";
                return new ValueEntry("extra_mlt_rms_vel", value, "\uF625");
            }
        }

        public ValueEntry MLTXRMSVelocity => GetMLTRMSVelocity("extra_mlt_x_rms_vel");
        public ValueEntry MLTYRMSVelocity => GetMLTRMSVelocity("extra_mlt_y_rms_vel");
        public ValueEntry MLTZRMSVelocity => GetMLTRMSVelocity("extra_mlt_z_rms_vel");

        public ValueEntry MLTRMSAccelerationMerged
        {
            get
            {
                // All three axes must exist, since each one is trimmed below.
                if (MLTXRMSAcceleration == null || MLTYRMSAcceleration == null || MLTZRMSAcceleration == null)
                {
                    return null;
                }

                string valueX = MLTXRMSAcceleration.StringValue;
                string valueY = MLTYRMSAcceleration.StringValue;
                string valueZ = MLTZRMSAcceleration.StringValue;

                // After the "^2" replacement, " m/s²" is exactly five characters, so "0.4 m/s²"
                // trims to "0.4".
                var value = valueX.Substring(0, valueX.Length - 5) + ", " + valueY.Substring(0, valueY.Length - 5) + ", " + valueZ.Substring(0, valueZ.Length - 5) + " m/s²";
                return new ValueEntry("extra_mlt_rms_acc", value, "\uF050");
            }
        }

        public ValueEntry MLTXRMSAcceleration => GetMLTRMSAcceleration("extra_mlt_x_rms_acc");
        public ValueEntry MLTYRMSAcceleration => GetMLTRMSAcceleration("extra_mlt_y_rms_acc");
        public ValueEntry MLTZRMSAcceleration => GetMLTRMSAcceleration("extra_mlt_z_rms_acc");

        public ValueEntry MLTZeroToPeakMerged
        {
            get
            {
                // All three axes must exist, since each one is trimmed below.
                if (MLTXZeroToPeak == null || MLTYZeroToPeak == null || MLTZZeroToPeak == null)
                {
                    return null;
                }

                string valueX = MLTXZeroToPeak.StringValue;
                string valueY = MLTYZeroToPeak.StringValue;
                string valueZ = MLTZZeroToPeak.StringValue;

                // Same five-character trim as the acceleration merge, under its own key and icon.
                var value = valueX.Substring(0, valueX.Length - 5) + ", " + valueY.Substring(0, valueY.Length - 5) + ", " + valueZ.Substring(0, valueZ.Length - 5) + " m/s²";
                return new ValueEntry("extra_mlt_peak_acc", value, "\uF201");
            }
        }

        public ValueEntry MLTXZeroToPeak => GetMLTZeroToPeak("extra_mlt_x_peak_acc");
        public ValueEntry MLTYZeroToPeak => GetMLTZeroToPeak("extra_mlt_y_peak_acc");
        public ValueEntry MLTZZeroToPeak => GetMLTZeroToPeak("extra_mlt_z_peak_acc");

        public ValueEntry MLTPending
        {
            get
            {
                var rawValue = Address.GetRawExtra("extra_mlt_pending");
                // Missing or unparsable values give null, because TryParse fails on null input.
                if (DateTime.TryParse(rawValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var since))
                {
                    var value = since.ToLocalTime().ToHumanDisplayString(verbose: true);
                    return new ValueEntry("extra_mlt_pending", value, "\uF017");
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Delegates entirely to the address.
        /// </summary>
        public MLTThresholds MLTThresholds => Address.GetMltThresholds();

        public ValueEntry LastUploadTimestamp
        {
            get
            {
                var rawValue = Address.GetRawExtra("extra_last_upload");
                // Same handling as MLTPending: round-trip parse, local conversion, and null when
                // it fails.
                if (DateTime.TryParse(rawValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastUpload))
                {
                    var value = lastUpload.ToLocalTime().ToHumanDisplayString(verbose: true);
                    return new ValueEntry("extra_last_upload", value, "\uF0EE");
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Picks one headline value by device type; types not listed give null.
        /// </summary>
        public ValueEntry ExtraValue
        {
            get
            {
                switch (Address.Type)
                {
                    case API.DeviceType.X2_FEPS:
                        return Pressure;
                    case API.DeviceType.X2_EnergyFlow:
                        {
                            // Today's energy stats give the delta and hourly rate. The icon is
                            // borrowed from Energy, so it is null when extra_energy is blank.
                            var stats = Address.Stats["extra_raw_energy"]?.TodayStats;
                            if (stats == null)
                            {
                                return null;
                            }
                            // Example: a delta of 3.25 and a rate of 0.4 print "3.3 kWh (0.4
                            // kWh/h)".
                            var value = string.Format("{0:F1} kWh ({1:F1} kWh/h)", stats?.Delta, stats?.HourlyRate);
                            return new ValueEntry("ExtraValue", value, Energy?.Icon);
                        }
                    case API.DeviceType.X2_Input_1:
                    case API.DeviceType.X2_WaterFlow:
                        {
                            // Both Input_1 and WaterFlow use the water stats, with the icon
                            // borrowed from WaterTotal.
                            var stats = Address.Stats["extra_raw_water"]?.TodayStats;
                            if (stats == null)
                            {
                                return null;
                            }
                            var value = string.Format("{0:F0} L ({1:F1} L/h)", stats?.Delta, stats?.HourlyRate);
                            return new ValueEntry("ExtraValue", value, WaterTotal?.Icon);
                        }
                    case API.DeviceType.X2_WaterLevel:
                        return WaterVolume;
                    case API.DeviceType.LoraMini_RPT:
                        {
                            var value = GetExtraEntry("extra_co2", "\uF75F");
                            // Shows "VOC / CO2" when a real CO2 value exists (CO2 alone if VOC is
                            // missing), and otherwise VOC alone, matching the 0 ppm rule in CO2.
                            if (value == null || value.StringValue == "0 ppm")
                            {
                                return VOC;
                            }
                            var voc = VOC;
                            if (voc != null)
                            {
                                // Mutating is fine here, because GetExtraEntry builds a new entry
                                // on each call.
                                value.StringValue = voc.StringValue + " / " + value.StringValue;
                            }
                            return value;
                        }
                    case API.DeviceType.X2_MLT:
                        return MLTZZeroToPeak;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Static helper that prefers extra_raw_temp and falls back to extra_temperature when the
        /// first is blank. Only the leading number is kept, and only when it is followed by "'C" or
        /// by ';' and anything else.
        /// </summary>
        public static double? ExtractNumericTemperature(Address address)
        {
            var str = address.GetRawExtra("extra_raw_temp");
            if (string.IsNullOrWhiteSpace(str))
            {
                str = address.GetRawExtra("extra_temperature");
            }
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            // Example: "21.5;…" and "21.5'C" both give 21.5, while "21.5 °C" does not match and
            // gives null.
            Match m = NUMERIC_TEMP_REGEX.Match(str);
            if (!m.Success)
            {
                return null;
            }

            if (double.TryParse(m.Groups[1].Value, NumberStyles.Float | NumberStyles.Integer, CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }

            return null;
        }

        public static double? ExtractNumericHumidity(Address address)
        {
            var str = address.GetRawExtra("extra_humidity");
            // Trims spaces and percent signs from both ends, so "45 %" becomes "45".
            str = str?.Trim(new[] { ' ', '%' });

            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            // The invariant culture with no thousands flag rejects "45,5", which returns null.
            if (double.TryParse(str, NumberStyles.Float | NumberStyles.Integer, CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Only the unit is rewritten, from "g/m3" to "g/m³"; blank values give null through
        /// GetExtraEntry.
        /// </summary>
        public ValueEntry Vapour
        {
            get
            {
                var value = GetExtraEntry("extra_vapour", "\uF0C2");
                if (value != null)
                {
                    value.StringValue = value.StringValue.Replace("g/m3", "g/m³");
                }
                return value;
            }
        }

        /// <summary>
        /// Expects "text;timestamp". The text before ';' is kept as is apart from the unit rewrite,
        /// and the timestamp is attached in local time.
        /// </summary>
        public ValueEntry VapourDiff
        {
            get
            {
                var raw_value = Address.GetRawExtra("extra_vapour_diff");
                Match m = VAPOUR_DIFF_REGEX.Match(raw_value ?? "");
                if (!m.Success)
                {
                    return null;
                }

                var value = m.Groups[1].Value.Replace("g/m3", "g/m³");
                DateTime since = DateTime
                    .Parse(m.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    .ToLocalTime();

                return new ValueEntry("extra_vapour_diff", value, "\uF73D", timestamp: since);
            }
        }

        public ValueEntry Analog1
        {
            get
            {
                // Energy and water flow devices never show analog entries.
                if (Address.Type == API.DeviceType.X2_EnergyFlow || Address.Type == API.DeviceType.X2_WaterFlow)
                {
                    return null;
                }
                var str = Address.GetRawExtra("extra_analogval_1");
                // Parsed with the current culture; non-integers give null.
                if (!int.TryParse(str, out var value))
                {
                    return null;
                }
                // Scales a reading with a full scale of 4095 to a percentage: 2048 / 40.95 ≈
                // 50.01, shown as "50% (2048/4095)".
                return new ValueEntry("extra_analogval_1", $"{value / 40.95:F0}% ({value}/4095)", "\uF83E", value: value);
            }
        }

        public ValueEntry Analog2
        {
            get
            {
                // Same exclusion as Analog1.
                if (Address.Type == API.DeviceType.X2_EnergyFlow || Address.Type == API.DeviceType.X2_WaterFlow)
                {
                    return null;
                }
                var str = Address.GetRawExtra("extra_analogval_2");
                if (!int.TryParse(str, out var value))
                {
                    return null;
                }
                // Same 4095 scaling as Analog1.
                return new ValueEntry("extra_analogval_2", $"{value / 40.95:F0}% ({value}/4095)", "\uF83E", value: value);
            }
        }

        public ValueEntry PowerStatus
        {
            get
            {
                var value = Address.GetRawExtra("extra_power_status");
                if (value is null)
                {
                    return null;
                }
                // Codes 0 to 3 map to localized texts; any other non-null code still produces an
                // entry, with a null value.
                string name = null;
                if (value == "0")
                {
                    name = I18n.extra_power_status_charged;
                }
                else if (value == "1")
                {
                    name = I18n.extra_power_status_charging;
                }
                else if (value == "2")
                {
                    name = I18n.extra_power_status_discharging;
                }
                else if (value == "3")
                {
                    name = I18n.extra_power_status_batteryfault;
                }
                return new ValueEntry("extra_power_status", name, "\uF5E7");
            }
        }

        /// <summary>
        /// Enumerates user info pairs in the order the collection returns them, with icons from
        /// UserInfoIcons or empty. No user info yields nothing.
        /// </summary>
        public IEnumerable<ValueEntry> YieldUserInfoEntries()
        {
            if (Address.UserInfo is null)
            {
                yield break;
            }
            foreach (var pair in Address.UserInfo)
            {
                string icon = "";
                if (UserInfoIcons.TryGetValue(pair.Key, out var icoString))
                {
                    icon = icoString;
                }
                yield return new ValueEntry(pair.Key, pair.Value, icon);
            }
        }

        /// <summary>
        /// Captures a number and a date-time separated by ';'. The time separators match any
        /// character, and a trailing Z marks UTC.
        /// </summary>
        private static readonly Regex RAW_TEMP_REGEX = new Regex(@"^([0-9.\-]+);([0-9]{4}-[0-9]{2}-[0-9]{2}[ T][0-9]{2}.[0-9]{2}.[0-9]{2}Z?)$");
        /// <summary>
        /// Captures the leading number before either "'C" or a ';' tail.
        /// </summary>
        private static readonly Regex NUMERIC_TEMP_REGEX = new Regex(@"^([0-9.\-]+)('C|;.*)$");
        /// <summary>
        /// Like the raw temperature pattern, but the first group accepts any text without ';'.
        /// </summary>
        private static readonly Regex VAPOUR_DIFF_REGEX = new Regex(@"^([^;]+);([0-9]{4}-[0-9]{2}-[0-9]{2}[ T][0-9]{2}.[0-9]{2}.[0-9]{2}Z?)$");

        /// <summary>
        /// Icons for user info keys; unknown keys get an empty icon.
        /// </summary>
        private static readonly Dictionary<string, string> UserInfoIcons = new Dictionary<string, string>()
        {
            { "userinfo_tel", "\uF095" },
            { "userinfo_mail", "\uF0E0" },
            { "userinfo_free", "\uF141" },
            { "userinfo_url", "\uF0C1" },
        };

        /// <summary>
        /// Removes the subscription made in the constructor or TrySubscribe, after base disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            ChangeSignalService.Unsubscribe(Address, this);
        }
    }
}
