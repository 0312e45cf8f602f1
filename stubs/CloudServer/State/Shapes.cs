// Stand-in for the cloud API: the JSON shapes of its replies, with the names the app's [JsonProperty]
// attributes read (API/CloudObjects.cs, AddressInfo.cs, ActionInfo.cs), made from the Store's state.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace CloudServer.State;

public partial class Store
{
    /// <summary>The app's StatusType names; a status key is "type" or "type:kind".</summary>
    public static readonly string[] StatusTypes = { "normal", "alarm", "prealarm", "fault", "disabled", "area", "output" };

    static readonly Dictionary<string, string> Texts = new()
    {
        ["normal"] = "Normal", ["area:enabled"] = "Armed", ["area:enabled_home"] = "Armed home", ["area:disabled"] = "Disarmed",
        ["output:high"] = "Output on", ["alarm:fire"] = "Fire alarm", ["alarm:burglary"] = "Burglary alarm",
        ["alarm:water"] = "Water leak", ["alarm:temperature"] = "Temperature alarm", ["alarm:test"] = "Test alarm",
        ["fault:battery"] = "Low battery", ["fault:comerr"] = "Communication error", ["fault:power"] = "Power fault",
        ["prealarm:fire"] = "Fire pre-alarm", ["disabled"] = "Disabled",
        ["enable_area"] = "Arm", ["enable_area_home"] = "Arm home", ["disable_area"] = "Disarm", ["acknowledge"] = "Acknowledge",
        ["output_high"] = "Output on", ["output_high_1"] = "Output 1 on", ["output_high_2"] = "Output 2 on",
    };

    public static string StatusText(string key) =>
        Texts.TryGetValue(key, out var t) ? t : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key.Replace(':', ' ').Replace('_', ' '));

    /// <summary>The stats the app knows, with their name and unit.</summary>
    public static readonly Dictionary<string, (string Name, string Unit)> StatKinds = new()
    {
        ["extra_raw_temp"] = ("Temperature", "°C"), ["extra_raw_humid"] = ("Humidity", "%"), ["extra_raw_water"] = ("Water", "L"),
        ["extra_raw_energy"] = ("Energy", "kWh"), ["extra_raw_pressure"] = ("Pressure", "Bar"), ["extra_raw_voc"] = ("VOC", "ppb"),
        ["extra_raw_mlt_rms_vel"] = ("RMS velocity", "mm/s"), ["extra_raw_mlt_rms_acc"] = ("RMS acceleration", "m/s^2"),
        ["extra_raw_mlt_peak_acc"] = ("Peak acceleration", "m/s^2"),
    };

    /// <summary>The axes a vibration (MLT) stat is measured on, with the share of the stat's reading each axis has.</summary>
    static readonly (string Axis, double Share)[] MltAxes = { ("X", 0.8), ("Y", 0.9), ("Z", 1.0) };

    static string UtcText(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    public JObject UserJson(User u) => new()
    {
        ["username"] = u.Name, ["customerid"] = u.CustomerId, ["locale"] = u.Locale,
        ["userinfo_json"] = new JObject { ["Email"] = u.Email, ["SMS"] = u.Sms, ["Rights"] = new JArray(u.Rights) },
    };

    public JObject CustomerJson(Customer c) => new()
    {
        ["id"] = c.Id, ["parent_id"] = c.ParentId, ["name"] = c.Name, ["ContactName"] = c.ContactName, ["ContactEmail"] = c.ContactEmail,
        ["ContactPhone"] = c.ContactPhone, ["Created"] = c.Created.ToString("yyyy-MM-dd"), ["Licenses"] = c.Licenses?.DeepClone(), ["CustomID"] = c.CustomId,
    };

    JArray SiteUserList(Site s) => new(s.Users.Select(p => (User: FindUser(p.Key), Access: p.Value)).Where(p => p.User != null).Select(p => new JObject
    {
        ["Username"] = p.User.Name, ["Email"] = p.User.Email, ["SMS"] = p.User.Sms, ["CustomerID"] = p.User.CustomerId, ["GuestAccess"] = p.Access,
    }));

    public JObject SiteStatusJson(Site s)
    {
        var addresses = SiteAddresses(s).ToList();
        addresses.ForEach(Refresh);
        return new JObject
        {
            ["DivergentCount"] = new JObject
            {
                ["Alarm"] = addresses.Count(a => a.HasStatusOf("alarm")),
                ["Fault"] = addresses.Count(a => a.HasStatusOf("fault")),
                ["Disabled"] = addresses.Count(a => a.HasStatusOf("disabled")),
            },
            ["StatusLabels"] = new JArray(addresses.SelectMany(a => a.Status).Where(k => !k.StartsWith("area:")).Distinct().OrderBy(k => k)),
        };
    }

    /// <summary>A site as its viewer may see it: share code and users only with full access.</summary>
    public JObject SiteJson(Site s, User viewer)
    {
        var ids = SiteAddresses(s).Select(a => a.Id).ToList();
        var o = new JObject
        {
            ["SiteID"] = s.Id, ["Owner"] = s.Owner, ["Name"] = s.Name, ["Description"] = s.Description, ["Location"] = s.Location,
            ["Address"] = s.Address, ["City"] = s.City, ["Coordinates"] = s.Coordinates, ["TempSetPoint"] = s.TempSetPoint,
            ["ConsumptionReport"] = s.ConsumptionReport, ["Status"] = SiteStatusJson(s), ["Drawings"] = s.Drawings.DeepClone(),
            ["AddressCount"] = ids.Count, ["AddressList"] = new JArray(ids), ["PredefinedAccess"] = s.PredefinedAccess,
            ["AllowGuestSMS"] = s.AllowGuestSms,
        };
        if (AccessOf(viewer, s) == Access.Full)
        {
            bool live = s.ShareCode != null && s.ShareExpire > Now;
            o["ShareID"] = live ? s.ShareCode : null;
            o["ShareIDExpireDate"] = live ? s.ShareExpire.Value.AddDays(-1).ToString("yyyy-MM-dd") : null;
            o["UserList"] = SiteUserList(s);
        }
        return o;
    }

    /// <summary>Commands offered now: arming for areas; acknowledge while an alarm or fault is unseen.</summary>
    public static List<string> CommandsOf(Address a)
    {
        if (a.IsArea)
            return new List<string> { "enable_area", "enable_area_home", "disable_area" };
        var list = new List<string>(a.Commands);
        if (a.Acknowledged == 0 && (a.HasStatusOf("alarm") || a.HasStatusOf("fault") || a.HasStatusOf("prealarm")))
            list.Insert(0, "acknowledge");
        return list;
    }

    /// <summary>Values the device reports, with those its latest readings and samples give.</summary>
    Dictionary<string, string> ExtraValues(Address a)
    {
        var now = Now;
        var extra = new Dictionary<string, string>();
        foreach (var series in a.Stats)
        {
            if (series.Points.Count == 0) continue;
            var (ms, v) = series.Points[^1];
            var time = StatSeries.FromMs(ms);
            switch (series.Key)
            {
                case "extra_raw_temp":
                    extra["extra_raw_temp"] = $"{N(v)};{UtcText(time)}";
                    extra["extra_temperature"] = $"{N(v)}'C";
                    if (series.At(time.AddDays(-1)) is { } before)
                        extra["extra_temp_change"] = $"{N(Math.Round(v - before.Value, 1))};{UtcText(time)}";
                    break;
                case "extra_raw_humid": extra["extra_humidity"] = $"{N(Math.Round(v))} %"; break;
                case "extra_raw_water": extra["extra_water_total"] = $"{N(Math.Round(v))} L"; break;
                case "extra_raw_energy": extra["extra_energy"] = $"{N(Math.Round(v, 1))} kWh"; break;
                case "extra_raw_pressure": extra["extra_pressure"] = $"{N(v)} Bar"; break;
                case "extra_raw_voc": extra["extra_voc"] = $"{N(Math.Round(v))} ppb"; break;
                case "extra_raw_mlt_rms_vel":
                case "extra_raw_mlt_rms_acc":
                case "extra_raw_mlt_peak_acc":
                    var name = series.Key.Replace("extra_raw_mlt_", "").Split('_');
                    var unit = series.Key.EndsWith("vel") ? "mm/s" : "m/s^2";
                    foreach (var (axis, f) in MltAxes)
                        extra[$"extra_mlt_{axis.ToLowerInvariant()}_{name[0]}_{name[1]}"] = $"{N(Math.Round(v * f, 2))} {unit}";
                    extra["extra_last_upload"] = UtcText(time);
                    break;
            }
        }
        var last = a.Samples.LastOrDefault(x => x.Time <= now);
        if (a.IsDoor && (last.Status & a.ActivityMask) != 0)
            extra["extra_full_status"] = "alarm:burglary";
        foreach (var kv in a.Extra)
            extra[kv.Key] = kv.Value;
        // The type, then what the device reported after it (version and date).
        if (a.Type > 0)
            extra["extra_device_type"] = $"{a.Type};{a.Extra.GetValueOrDefault("extra_device_type")}".TrimEnd(';');
        return extra;
    }

    JObject LogJson(LogRecord l) => new()
    {
        ["Address"] = string.IsNullOrEmpty(l.AddressName) ? "-" : l.AddressName, ["AddressRaw"] = l.AddressId, ["Info"] = l.Info,
        ["InfoRaw"] = l.InfoRaw, ["User"] = l.User, ["Timestamp"] = l.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        ["SiteID"] = l.SiteId, ["Status"] = l.Status, ["translation_key"] = l.Key, ["translation_params"] = l.Params?.DeepClone(),
        ["Type"] = l.Type.ToString(), ["TypeData"] = ((int)l.Type).ToString(CultureInfo.InvariantCulture),
    };

    public JObject AddressJson(Address a)
    {
        var now = Now;
        var site = FindSite(a.SiteId);
        var last = new[] { a.LastSeen, a.Samples.Where(x => x.Time <= now).Select(x => x.Time).DefaultIfEmpty().Max() }.Max();
        var samples = a.Samples.Where(x => x.Time <= now && x.Time >= now.Date.AddDays(-1)).Select(x => LogJson(new LogRecord
        {
            Time = x.Time, SiteId = a.SiteId, AddressId = a.Id, AddressName = a.Name, Status = x.Status.ToString(CultureInfo.InvariantCulture),
        })).ToList();
        var logs = site?.Logs.AsEnumerable().Reverse().Where(l => l.AddressId == a.Id).OrderByDescending(l => l.Time).Take(20).Select(LogJson).ToList() ?? new();
        var statuses = a.Status.Count == 0 ? new List<string> { "normal" } : a.Status;
        return new JObject
        {
            ["Address"] = a.Id, ["ZoneID"] = a.ZoneId, ["CustomerID"] = site?.Owner ?? 0, ["OwnerSourceID"] = "",
            ["DrawingID"] = a.DrawingId, ["Name"] = a.Name, ["System"] = a.System, ["SystemName"] = a.SystemName,
            ["SignalType"] = a.SignalType, ["TxCounter"] = a.TxBase + (a.Stats.FirstOrDefault()?.Points.Count ?? 0),
            ["Acknowledged"] = a.Acknowledged, ["LastTimestamp"] = last == default ? null : UtcText(last),
            ["StatusList"] = new JArray(statuses.Select(k => new JObject
            {
                ["Status"] = k.Split(':')[0], ["StatusType"] = k.Contains(':') ? k[(k.IndexOf(':') + 1)..] : "",
                ["Status_str"] = k, ["StatusText"] = StatusText(k),
            })),
            ["CommandList"] = new JArray(CommandsOf(a).Select(c => new JObject { ["Command"] = c, ["CommandText"] = StatusText(c) })),
            ["AvailableStatsList"] = new JArray(a.Stats.Select(s => new JObject { ["StatInfo"] = s.Key, ["StatInfoText"] = s.Name })),
            ["ExtraInfo"] = new JArray(ExtraValues(a).Select(kv => new JObject { ["ExtraRawKey"] = kv.Key, ["ExtraValue"] = kv.Value, ["ExtraKey"] = kv.Key })),
            ["ConfigInfo"] = new JObject(a.Config.Select(kv => new JProperty(kv.Key, kv.Value.DeepClone()))),
            ["ConfigSent"] = new JObject(a.Sent.Select(kv => new JProperty(kv.Key, kv.Value.DeepClone()))),
            ["UserInfo"] = new JObject(a.UserInfo.Select(kv => new JProperty(kv.Key, kv.Value))),
            ["Logs"] = new JObject { ["ReturnedLogCount"] = logs.Count, ["logs"] = new JArray(logs) },
            ["AdrLogs"] = new JObject { ["ReturnedLogCount"] = samples.Count, ["logs"] = new JArray(samples) },
        };
    }

    /// <summary>
    /// A series' readings within the range, as [unix ms, value] rows; a vibration stat as one series per axis,
    /// described "X mm/s" and so on. None when there are no readings.
    /// </summary>
    IEnumerable<JObject> StatJson(StatSeries s, DateTime from, DateTime to)
    {
        var points = s.Between(from, to).ToList();
        if (points.Count == 0)
            return [];
        var axes = s.Key.StartsWith("extra_raw_mlt_") ? MltAxes : [("", 1.0)];
        return axes.Select(x => new JObject
        {
            ["Name"] = s.Name, ["Type"] = s.Cumulative ? "counter" : "level", ["Description"] = $"{x.Axis} {s.Unit}".Trim(), ["ExtraKey"] = s.Key,
            ["Data"] = new JArray(points.Select(p => new JArray(p.Ms, Math.Round(p.Value * x.Share, 2)))),
        });
    }

    JObject ActionJson(int siteId, ActionRecord x) => new()
    {
        ["ID"] = x.Id, ["Address"] = x.Address, ["SiteID"] = siteId, ["Owner"] = x.Owner,
        ["TriggerList"] = new JArray(x.Triggers), ["ReceiverList"] = new JArray(x.Receivers),
    };

    JObject ReceiverJson(int siteId, ReceiverRecord x) => new()
    {
        ["Id"] = x.Id, ["SiteID"] = siteId, ["Owner"] = x.Owner, ["Name"] = x.Name,
        ["SmsList"] = new JArray(x.Sms), ["EmailList"] = new JArray(x.Email), ["UserList"] = new JArray(x.Users),
    };
}
