// Stand-in for the cloud API: fills a Store from the seed file (customers, users, sites, devices) and makes
// the history a running cloud would have: a week of readings, door and motion activity, arming and alarms.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudServer.State;

public partial class Store
{
    public static Store Load(string path)
    {
        var st = new Store();
        var j = (JObject)Json.Parse(System.IO.File.ReadAllText(path));
        var now = st.Now;
        foreach (var c in j["customers"] ?? new JArray())
            st.Customers.Add(new Customer
            {
                Id = (int)c["id"], ParentId = (int?)c["parent_id"], Name = (string)c["name"], CustomId = (string)c["custom_id"],
                ContactName = (string)c["contact_name"], ContactEmail = (string)c["contact_email"], ContactPhone = (string)c["contact_phone"],
                Licenses = c["licenses"], Created = now.Date.AddDays(-((int?)c["age_days"] ?? 365)),
            });
        foreach (var u in j["users"] ?? new JArray())
            st.Users.Add(new User
            {
                Name = (string)u["username"], Password = (string)u["password"], Email = (string)u["email"] ?? "", Sms = (string)u["sms"] ?? "",
                Locale = (string)u["locale"] ?? "en", CustomerId = (int)u["customerid"], Rights = u["rights"].Select(r => (string)r).ToList(),
            });
        foreach (var c in j["alarmcentrals"] ?? new JArray())
            st.AlarmCentrals.Add(new AlarmCentral { Id = (int)c["id"], Name = (string)c["name"], Require2FV = (bool?)c["require_2fv"] ?? false });
        foreach (var a in j["stock"] ?? new JArray())
            st.Addresses.Add(st.SeedAddress((JObject)a, 0, now));
        foreach (var js in j["sites"] ?? new JArray())
            st.SeedSite((JObject)js, now);
        return st;
    }

    void SeedSite(JObject j, DateTime now)
    {
        var s = new Site
        {
            Id = (int)j["id"], Owner = (int)j["owner"], Name = (string)j["name"], Description = (string)j["description"] ?? "",
            Location = (string)j["location"] ?? "", Address = (string)j["address"] ?? "", City = (string)j["city"] ?? "",
            Coordinates = (string)j["coordinates"], TempSetPoint = (string)j["tempsetpoint"], ConsumptionReport = (string)j["consumption_report"] ?? "0",
            PredefinedAccess = (string)j["predefined_access"] ?? "VIEW", AllowGuestSms = (bool?)j["allow_guest_sms"] ?? false,
            Drawings = (JArray)j["drawings"] ?? new JArray(),
        };
        foreach (var p in (JObject)j["users"] ?? new JObject())
            s.Users[p.Key] = (string)p.Value;
        if (j["share_code"] != null)
        {
            s.ShareCode = (string)j["share_code"];
            s.ShareExpire = now.Date.AddDays(30);
        }
        Sites.Add(s);
        var member = s.Users.FirstOrDefault(p => p.Value == null).Key is string name ? FindUser(name) : null;
        foreach (var r in j["receivers"] ?? new JArray())
            s.Receivers.Add(new ReceiverRecord
            {
                Id = s.Receivers.Count + 1, Owner = member?.Name ?? "",
                Sms = r["sms"]?.Select(x => (string)x).ToList() ?? new(), Email = r["email"]?.Select(x => (string)x).ToList() ?? new(),
                Users = r["user"]?.Select(x => (string)x).ToList() ?? new(),
            });
        foreach (var x in j["actions"] ?? new JArray())
            s.Actions.Add(new ActionRecord
            {
                Id = s.Actions.Count + 1, Owner = member?.Name ?? "", Address = (string)x["address"] ?? "*",
                Triggers = x["triggers"].Select(t => (string)t).ToList(), Receivers = x["receivers"].Select(t => (int)t).ToList(),
            });
        foreach (var ja in j["addresses"] ?? new JArray())
        {
            var a = SeedAddress((JObject)ja, s.Id, now);
            Addresses.Add(a);
            SeedHistory(s, a, member, now, (bool?)ja["open"] ?? false);
        }
    }

    Address SeedAddress(JObject j, int siteId, DateTime now)
    {
        int type = (int)j["type"];
        var a = new Address
        {
            Id = (string)j["id"], Name = (string)j["name"], Type = type, SiteId = siteId, ZoneId = (string)j["zone"] ?? "",
            DrawingId = (int?)j["drawing"] ?? 0, System = (string)j["system"] ?? (type == -2 ? "AREA" : type == -1 ? "GWP" : "LORA"),
            SystemName = (string)j["system_name"] ?? "", TxBase = (int?)j["tx"] ?? 100, Acknowledged = (int?)j["ack"] ?? 0,
            SignalType = (string)j["signal"] ?? type switch
            {
                -2 => "area", -1 => "gateway", 1 or 7 or 20 => "motion", 2 or 21 => "door", 22 => "climate", 23 => "smoke", 25 => "water",
                26 => "waterlevel", 27 => "waterflow", 28 => "energy", 6 => "mlt", 8 => "siren", _ => "input",
            },
            Status = j["status"]?.Select(k => (string)k).ToList() ?? new(),
            Commands = j["commands"]?.Select(k => (string)k).ToList() ?? new(),
            Changed = now, LastSeen = now.AddMinutes(-((int?)j["seen_minutes_ago"] ?? 12)),
        };
        foreach (var p in (JObject)j["extra"] ?? new JObject()) a.Extra[p.Key] = (string)p.Value;
        foreach (var p in (JObject)j["config"] ?? new JObject()) a.Config[p.Key] = p.Value.Type is JTokenType.Array or JTokenType.Object or JTokenType.String ? p.Value : p.Value.ToString();
        foreach (var p in (JObject)j["userinfo"] ?? new JObject()) a.UserInfo[p.Key] = (string)p.Value;
        foreach (var p in (JObject)j["stats"] ?? new JObject())
        {
            var kind = StatKinds[p.Key];
            var series = new StatSeries { AddressId = a.Id, Key = p.Key, Name = kind.Name, Unit = kind.Unit, Base = (double)p.Value };
            series.FillTo(now);
            a.Stats.Add(series);
            a.LastSeen = StatSeries.FromMs(series.Points[^1].Ms);
        }
        foreach (var f in j["files"] ?? new JArray())
            a.Files.Add(new AddressFile { Name = (string)f["name"], Content = (string)f["content"], Public = (bool?)f["public"] ?? false, Changed = now.AddDays(-3) });
        return a;
    }

    /// <summary>
    /// A week of what the device did: motion and doors on a daily pattern (a door seeded "open" stays
    /// open), daily disarming and arming of areas, a daily status report from other devices, and the
    /// start of the alarms and faults it has now, with the e-mails and SMS the site's actions sent for them.
    /// </summary>
    void SeedHistory(Site s, Address a, User member, DateTime now, bool open)
    {
        (double On, double Off)[] pattern = a.Type switch
        {
            1 or 7 or 20 => [(7.2, 7.35), (12.5, 12.6), (18.1, 18.7)],
            2 or 21 => [(7.5, 7.55), (17.75, 17.8)],
            _ => [],
        };
        for (int d = -6; d <= 0; d++)
        {
            var day = now.Date.AddDays(d);
            if (a.IsArea)
            {
                foreach (var (hour, type) in new[] { (7.0, LogType.ControlAreaDisable), (22.0, LogType.ControlAreaEnable) })
                    if (d < 0) Log(s, a, type, member, at: day.AddHours(hour));
                continue;
            }
            if (pattern.Length == 0 && a.ActivityMask != 0 && day.AddHours(6) <= now)
                a.Samples.Add((day.AddHours(6), 0));
            foreach (var (on, off) in pattern.Select(p => (day.AddMinutes(Math.Round(p.On * 60)), day.AddMinutes(Math.Round(p.Off * 60)))))
            {
                if (on <= now) AddSample(a, a.ActivityMask, on);
                if (off <= now) AddSample(a, 0, off);
            }
        }
        if (a.IsArea && a.Status.FirstOrDefault(k => k.StartsWith("area:")) is string state)
            Log(s, a, state == "area:disabled" ? LogType.ControlAreaDisable : state == "area:enabled" ? LogType.ControlAreaEnable
                : LogType.ControlAreaEnableHome, member, at: now.AddHours(-1));
        if (a.IsDoor && open)
            AddSample(a, a.ActivityMask, now.AddMinutes(-10));
        int i = 0;
        foreach (var k in a.Status.Where(k => StatusLogType(k, true) != LogType.Unknown))
        {
            var at = now.AddHours(-2).AddMinutes(-7 * i++);
            Log(s, a, StatusLogType(k, true), info: StatusText(k), raw: k, at: at);
            LogServiceRequests(s, a, k, at);
        }
        a.Changed = now;
    }

    /// <summary>The e-mails and SMS that the site's actions for the status (e.g. "alarm:fire", "fault:*") send their receivers.</summary>
    void LogServiceRequests(Site s, Address a, string status, DateTime at)
    {
        var ids = s.Actions.Where(x => (x.Address == "*" || x.Address == a.Id)
            && x.Triggers.Any(t => Regex.IsMatch(status, "^" + Regex.Escape(t).Replace(@"\*", "[^:]*") + "$"))).SelectMany(x => x.Receivers).ToHashSet();
        foreach (var r in s.Receivers.Where(r => ids.Contains(r.Id)))
        {
            r.Email.ForEach(to => Log(s, a, LogType.MailServiceRequest, info: to, at: at));
            r.Sms.ForEach(to => Log(s, a, LogType.SmsServiceRequest, info: to, at: at));
        }
    }
}
