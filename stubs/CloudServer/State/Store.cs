// Stand-in for the cloud API: the cloud's state and the operations its endpoints perform on it. Each
// operation checks the caller's session rights and answers with the reply the app reads (see Shapes.cs).
// Callers hold Sync while they use a Store.
using System.Globalization;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace CloudServer.State;

public partial class Store
{
    public readonly object Sync = new();
    /// <summary>The cloud's clock, UTC; tests may set another.</summary>
    public Func<DateTime> Clock = () => DateTime.UtcNow;
    public DateTime Now => Clock();
    public TimeSpan SessionIdle = TimeSpan.FromMinutes(30);

    public List<Customer> Customers = new();
    public List<User> Users = new();
    public List<Site> Sites = new();
    /// <summary>Every device the cloud knows, on a site or not.</summary>
    public List<Address> Addresses = new();
    public List<AlarmCentral> AlarmCentrals = new();
    public Dictionary<string, Session> Sessions = new();
    public Dictionary<string, PushToken> PushTokens = new();
    public Dictionary<string, (string User, DateTime Expires)> ResetTokens = new();
    public List<Mail> Mails = new();

    const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    static ApiException Bad(string message) => new(400, "bad_request", message);
    static ApiException Forbidden(string message = "Not allowed for this user") => new(403, "forbidden", message);
    static ApiException NotFound(string what) => new(404, "not_found", what + " not found");
    static JObject Ok() => new() { ["Status"] = "ok" };
    static JObject Failed(string reason) => new() { ["Status"] = "failed", ["Reason"] = reason };
    static bool IsEmail(string e) => !string.IsNullOrWhiteSpace(e) && e.Contains('@') && !e.Trim().Contains(' ');

    public User FindUser(string name) => Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
    public Site FindSite(int id) => Sites.FirstOrDefault(s => s.Id == id);
    public Address FindAddress(string id) => Addresses.FirstOrDefault(a => a.Id == id);
    public IEnumerable<Address> SiteAddresses(Site s) => Addresses.Where(a => a.SiteId == s.Id);

    void SendMail(string to, string subject, string body)
    {
        // This does not send the mail. It only keeps it in Mails and writes it to the console,
        // while the cloud service delivers it to the address.
        Mails.Add(new Mail { Time = Now, To = to, Subject = subject, Body = body });
        Console.WriteLine($"cloud: mail to {to}: {subject}: {body}");
    }

    #region Sessions and accounts

    public User Login(string name, string password)
    {
        var u = FindUser(name);
        return u != null && u.Password == password ? u : null;
    }

    public string StartSession(User u)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Sessions[token] = new Session { User = u.Name, LastUsed = Now };
        return token;
    }

    /// <summary>The user of a live session, which this use keeps alive; null when none.</summary>
    public User SessionUser(string token)
    {
        if (token == null || !Sessions.TryGetValue(token, out var s))
            return null;
        var u = FindUser(s.User);
        if (u == null || Now - s.LastUsed > SessionIdle)
        {
            Sessions.Remove(token);
            return null;
        }
        s.LastUsed = Now;
        return u;
    }

    /// <summary>Ends the sessions of one user, or all of them.</summary>
    public void EndSessions(string user = null)
    {
        foreach (var key in Sessions.Where(p => user == null || p.Value.User == user).Select(p => p.Key).ToList())
            Sessions.Remove(key);
    }

    public JObject CreateAccount(string name, string email, string sms, string password, string locale)
    {
        JObject Reply(string code, string message) => new() { ["CreateAccount"] = code, ["Message"] = message };
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Contains(' '))
            return Reply("username_invalid", "The user name must be one word.");
        if (FindUser(name.Trim()) != null)
            return Reply("username_taken", "That user name is taken.");
        if (!IsEmail(email))
            return Reply("email_invalid", "The email address is not valid.");
        if ((password ?? "").Length < 6)
            return Reply("password_too_short", "The password must have at least 6 characters.");
        var customer = new Customer { Id = Customers.Max(c => c.Id) + 1, Name = name.Trim(), Created = Now };
        Customers.Add(customer);
        Users.Add(new User
        {
            Name = name.Trim(), Password = password, Email = email.Trim(), Sms = sms ?? "", Locale = locale ?? "en",
            CustomerId = customer.Id, Rights = { "USER" },
        });
        return new JObject { ["CreateAccount"] = "OK" };
    }

    public JObject UpdateSelf(User u, string email, string sms, string locale)
    {
        if (email != null && !IsEmail(email))
            return Failed("email_invalid");
        if (email != null) u.Email = email.Trim();
        if (sms != null) u.Sms = sms.Trim();
        if (locale != null) u.Locale = locale;
        return Ok();
    }

    public JObject DeleteSelf(User u, string password)
    {
        if (u.Password != password)
            return Failed("no_match");
        Users.Remove(u);
        foreach (var s in Sites)
            s.Users.Remove(u.Name);
        foreach (var key in PushTokens.Where(p => p.Value.User == u.Name).Select(p => p.Key).ToList())
            PushTokens.Remove(key);
        EndSessions(u.Name);
        return Ok();
    }

    public JObject ChangePassword(User u, string password)
    {
        if ((password ?? "").Length < 6)
            return Failed("password_too_short");
        u.Password = password;
        return Ok();
    }

    /// <summary>Mails a reset code to the user with that email; the answer is the same whether one exists.</summary>
    public JObject ForgotPassword(string email)
    {
        var u = Users.FirstOrDefault(x => string.Equals(x.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (u != null)
            SendMail(u.Email, "Password reset", $"Reset code for {u.Name}: {NewResetToken(u)}");
        return Ok();
    }

    string NewResetToken(User u)
    {
        var token = RandomNumberGenerator.GetString(CodeChars, 8);
        ResetTokens[token] = (u.Name, Now.AddHours(24));
        return token;
    }

    public JObject ResetPassword(string token, string password)
    {
        if (token == null || !ResetTokens.TryGetValue(token.Trim(), out var t) || t.Expires < Now || FindUser(t.User) is not User u)
            return Failed("invalid_token");
        if ((password ?? "").Length < 6)
            return Failed("password_too_short");
        u.Password = password;
        ResetTokens.Remove(token.Trim());
        EndSessions(u.Name);
        return Ok();
    }

    public JObject SetPushToken(User u, string deviceId, string token, string os, string osVersion, string appVersion, string version)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw Bad("deviceid missing");
        PushTokens[deviceId] = new PushToken
        {
            DeviceId = deviceId, User = u.Name, Token = token, Os = os, OsVersion = osVersion,
            AppVersion = appVersion, Version = version, Updated = Now,
        };
        return Ok();
    }

    static List<string> ParseRights(string json) =>
        Json.Array(json).Select(r => r.Type == JTokenType.Integer
            ? ((int)r) switch { 0 => "USER", 1 => "ADMIN", 2 => "TECH_STAFF", 3 => "CUSTOMER_ADMIN", _ => throw Bad("unknown right " + r) }
            : (string)r).Distinct().ToList();

    /// <summary>
    /// Sets a user's details, rights and sites (the full list). A user may do this for themself; admins and
    /// customer admins for their customers' users. Rights change only by an admin; a site is added only
    /// where the caller has full access, and a guest keeps their guest access on a site kept.
    /// </summary>
    public JObject ConfigureUser(User caller, string name, string email, string sms, string rightsJson, string sitesJson)
    {
        var target = FindUser(name) ?? throw NotFound("User");
        if (target != caller && !caller.Has("ADMIN") && !(caller.Has("CUSTOMER_ADMIN") && Within(target.CustomerId, caller.CustomerId)))
            throw Forbidden();
        if (rightsJson != null)
        {
            var rights = ParseRights(rightsJson);
            if (!rights.OrderBy(r => r).SequenceEqual(target.Rights.OrderBy(r => r)))
            {
                if (!caller.Has("ADMIN") && (!caller.Has("CUSTOMER_ADMIN") || rights.Contains("ADMIN") || target == caller))
                    throw Forbidden("Rights can not be changed by this user");
                target.Rights = rights;
            }
        }
        if (sitesJson != null)
        {
            var wanted = Json.Array(sitesJson).Select(t => (int)t).ToHashSet();
            foreach (var id in wanted)
            {
                var s = FindSite(id) ?? throw NotFound($"Site {id}");
                if (!s.Users.ContainsKey(target.Name) && AccessOf(caller, s) != Access.Full)
                    throw Forbidden($"No access to site {id}");
            }
            foreach (var s in Sites)
            {
                if (wanted.Contains(s.Id))
                    s.Users.TryAdd(target.Name, null);
                else
                    s.Users.Remove(target.Name);
            }
        }
        if (email != null)
        {
            if (!IsEmail(email)) throw Bad("email invalid");
            target.Email = email.Trim();
        }
        if (sms != null) target.Sms = sms.Trim();
        return Ok();
    }

    #endregion

    #region Rights

    /// <summary>True when customer id is the ancestor or one of its descendants.</summary>
    public bool Within(int id, int ancestor)
    {
        for (var c = Customers.FirstOrDefault(x => x.Id == id); c != null; c = c.ParentId is int p ? Customers.FirstOrDefault(x => x.Id == p) : null)
            if (c.Id == ancestor) return true;
        return false;
    }

    public Access AccessOf(User u, Site s)
    {
        if (u.Has("ADMIN"))
            return Access.Full;
        if (s.Users.TryGetValue(u.Name, out var guest))
            return guest switch { null => Access.Full, "VIEW" => Access.View, "CONTROL" => Access.Control, _ => Access.Full };
        return u.IsStaff && Within(s.Owner, u.CustomerId) ? Access.Full : Access.None;
    }

    Site SiteFor(User u, int id, Access need)
    {
        var s = FindSite(id) ?? throw NotFound($"Site {id}");
        var access = AccessOf(u, s);
        if (access == Access.None)
            throw Forbidden("No access to this site");
        if (access < need)
            throw Forbidden($"{need} access needed on this site");
        return s;
    }

    Address AddressOn(Site s, string id)
    {
        var a = Addresses.FirstOrDefault(x => x.SiteId == s.Id && x.Id == id) ?? throw NotFound($"Address {id}");
        Refresh(a);
        return a;
    }

    bool CanManage(User u, int customerId) => u.Has("ADMIN") || u.Has("CUSTOMER_ADMIN") && Within(customerId, u.CustomerId);

    #endregion

    #region Logs

    public LogRecord Log(Site s, Address a, LogType type, User u = null, string info = "", string key = null, JArray parameters = null,
        string status = "0", DateTime? at = null, string raw = null)
    {
        var entry = new LogRecord
        {
            Time = at ?? Now, SiteId = s.Id, AddressId = a?.Id ?? "", AddressName = a?.Name ?? "-", User = u?.Name ?? "",
            Info = info ?? "", InfoRaw = raw ?? "", Status = status, Key = key, Params = parameters, Type = type,
        };
        s.Logs.Add(entry);
        return entry;
    }

    public JObject Logs(User u, int siteId, int n, int offset)
    {
        var s = SiteFor(u, siteId, Access.View);
        foreach (var a in SiteAddresses(s).ToList())
            Refresh(a);
        var logs = Enumerable.Reverse(s.Logs).OrderByDescending(l => l.Time).Skip(Math.Max(0, offset)).Take(Math.Max(0, n)).ToList();
        return new JObject
        {
            ["TotalLogCount"] = s.Logs.Count, ["ReturnedLogCount"] = logs.Count,
            ["logs"] = new JArray(logs.Select(LogJson)),
        };
    }

    #endregion

    #region Addresses

    /// <summary>Brings an address up to now: readings due are added and a timed output falls back.</summary>
    public void Refresh(Address a)
    {
        var now = Now;
        // Changes are stamped when seen here, so a from_last_change query made before this sees them.
        if (a.OutputUntil is DateTime until && until <= now)
        {
            a.OutputUntil = null;
            a.Status.Remove("output:high");
            a.Changed = now;
            if (FindSite(a.SiteId) is Site s)
                Log(s, a, LogType.OutputLow, at: until, status: "0");
        }
        foreach (var series in a.Stats)
            if (series.FillTo(now) > 0)
            {
                a.Changed = now;
                a.LastSeen = StatSeries.FromMs(series.Points[^1].Ms);
            }
    }

    /// <summary>Sets an address's status keys as the device would report them, logging what began and ended.</summary>
    public void SetStatus(Address a, params string[] keys)
    {
        var site = FindSite(a.SiteId);
        foreach (var k in keys)
            if (!StatusTypes.Contains(k.Split(':')[0])) throw new ArgumentException("unknown status type in " + k);
        var kept = a.Status.Where(k => k.StartsWith("area:") || k.StartsWith("output:")).ToList();
        var next = kept.Concat(keys.Where(k => k != "normal" && !kept.Contains(k))).Distinct().ToList();
        foreach (var k in next.Except(a.Status))
        {
            var t = StatusLogType(k, true);
            if (t != LogType.Unknown && site != null) Log(site, a, t, info: StatusText(k), raw: k);
            if (t is LogType.Alarm or LogType.Fault or LogType.Prealarm) a.Acknowledged = 0;
        }
        foreach (var k in a.Status.Except(next))
        {
            var t = StatusLogType(k, false);
            if (t != LogType.Unknown && site != null) Log(site, a, t, info: StatusText(k), raw: k);
        }
        a.Status = next;
        a.Changed = a.LastSeen = Now;
    }

    /// <summary>Adds a raw status word as the device reported it (e.g. a door opening), logging doors.</summary>
    public void AddSample(Address a, int status, DateTime? at = null)
    {
        var time = at ?? Now;
        a.Samples.Add((time, status));
        a.Samples.Sort((x, y) => x.Time.CompareTo(y.Time));
        if (a.IsDoor && FindSite(a.SiteId) is Site s)
            Log(s, a, (status & a.ActivityMask) != 0 ? LogType.DoorOpen : LogType.DoorClosed, at: time, status: status.ToString());
        a.Changed = a.LastSeen = time > a.Changed ? time : a.Changed;
    }

    static LogType StatusLogType(string key, bool begins) => key.Split(':')[0] switch
    {
        "alarm" => begins ? LogType.Alarm : LogType.AlarmRestored,
        "fault" => begins ? LogType.Fault : LogType.FaultRestored,
        "prealarm" => begins ? LogType.Prealarm : LogType.PrealarmRestored,
        "disabled" => begins ? LogType.Disabled : LogType.Enabled,
        _ => LogType.Unknown,
    };

    public JArray GetAddresses(User u, int siteId, string address, string fromLastChange)
    {
        var s = SiteFor(u, siteId, Access.View);
        var list = SiteAddresses(s).ToList();
        list.ForEach(Refresh);
        if (address != null)
            list = list.Where(a => a.Id == address).ToList();
        if (!string.IsNullOrEmpty(fromLastChange))
        {
            var from = ParseTime(fromLastChange);
            list = list.Where(a => a.Changed >= from).ToList();
        }
        return new JArray(list.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Select(AddressJson));
    }

    public static DateTime ParseTime(string text)
    {
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
            throw Bad("bad time " + text);
        return t;
    }

    static string NewAreaPrefix => "X2.";

    /// <summary>
    /// Adds devices the cloud knows to a site (by address or its last part), or makes the site's new areas
    /// ("VIRTUAL.AREA.site.n", kept under the X2. prefix). Devices on another site fail.
    /// </summary>
    public JObject AddAddresses(User u, int siteId, string listJson)
    {
        var s = SiteFor(u, siteId, Access.Full);
        int ok = 0, failed = 0;
        foreach (var item in Json.Array(listJson).OfType<JObject>())
        {
            var id = ((string)item["AddressID"] ?? (string)item["Address"] ?? "").Trim();
            var name = ((string)item["Name"])?.Trim();
            Address a;
            if (id.StartsWith("VIRTUAL.AREA."))
            {
                if (FindAddress(NewAreaPrefix + id) != null) { failed++; continue; }
                a = new Address
                {
                    Id = NewAreaPrefix + id, Type = -2, System = "AREA", SignalType = "area", SiteId = s.Id,
                    Name = string.IsNullOrEmpty(name) ? id : name, Status = { "area:disabled" },
                };
                Addresses.Add(a);
            }
            else
            {
                a = Addresses.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                    ?? Addresses.FirstOrDefault(x => x.Id.EndsWith("." + id, StringComparison.OrdinalIgnoreCase));
                if (a == null || id == "" || a.SiteId != 0 && a.SiteId != s.Id) { failed++; continue; }
                a.SiteId = s.Id;
                if (!string.IsNullOrEmpty(name)) a.Name = name;
            }
            a.Changed = Now;
            Log(s, a, LogType.AddressChanged, u, "Added to the site");
            ok++;
        }
        return new JObject { ["Status"] = "ok", ["SuccessCount"] = ok, ["FailCount"] = failed };
    }

    /// <summary>Areas are deleted (their detectors left without zone); devices go off the site.</summary>
    public JObject DeleteAddresses(User u, int siteId, string listJson)
    {
        var s = SiteFor(u, siteId, Access.Full);
        foreach (var id in Json.Array(listJson).Select(t => (string)t))
        {
            var a = SiteAddresses(s).FirstOrDefault(x => x.Id == id);
            if (a == null) continue;
            Log(s, a, LogType.AddressChanged, u, "Removed from the site");
            RemoveFromSite(a);
        }
        return Ok();
    }

    void RemoveFromSite(Address a)
    {
        foreach (var member in Addresses.Where(x => x.ZoneId == a.Id))
        {
            member.ZoneId = "";
            member.Changed = Now;
        }
        if (a.IsArea)
            Addresses.Remove(a);
        a.SiteId = 0;
        a.ZoneId = "";
        a.DrawingId = 0;
        a.Changed = Now;
    }

    public JArray ScannedMac(User u, string code)
    {
        code = (code ?? "").Trim();
        var found = Addresses.Where(a => code != "" && (string.Equals(a.Id, code, StringComparison.OrdinalIgnoreCase)
                || a.Id.EndsWith("." + code, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a.Extra.GetValueOrDefault("extra_mac_address"), code, StringComparison.OrdinalIgnoreCase)))
            .Where(a => a.SiteId == 0 || AccessOf(u, FindSite(a.SiteId)) != Access.None).ToList();
        found.ForEach(Refresh);
        return new JArray(found.Select(AddressJson));
    }

    public JObject ExportAddresses(User u, string listJson, string email)
    {
        if (!IsEmail(email))
            return new JObject { ["Status"] = "email_invalid" };
        var lines = Json.Array(listJson).OfType<JObject>()
            .Select(i => $"{i["AddressID"] ?? i["Address"]};{i["Name"]};{i["System"]};{i["SignalType"]}");
        SendMail(email.Trim(), "Scanned detectors", string.Join("\n", lines));
        return Ok();
    }

    /// <summary>The listed detectors take their pending hardware settings; Time tells how many did.</summary>
    public JObject SyncAddresses(User u, int siteId, string listJson)
    {
        var s = SiteFor(u, siteId, Access.Full);
        int count = 0;
        foreach (var id in Json.Array(listJson).Select(t => (string)t))
        {
            var a = SiteAddresses(s).FirstOrDefault(x => x.Id == id && !x.IsArea);
            if (a == null) continue;
            if (a.Sent.Count > 0)
            {
                Log(s, a, LogType.AddressInfoChanged, u, key: "log_config_list_changed", parameters: new JArray { new JArray(a.Sent.Keys) });
                foreach (var kv in a.Sent)
                    a.Config[kv.Key] = kv.Value;
                a.Sent.Clear();
            }
            a.Changed = a.LastSeen = Now;
            count++;
        }
        return new JObject { ["Status"] = "ok", ["Time"] = count.ToString(CultureInfo.InvariantCulture) };
    }

    public JArray AddressFiles(User u, int siteId, string id, string baseUrl)
    {
        var a = AddressOn(SiteFor(u, siteId, Access.View), id);
        return new JArray(a.Files.Select(f =>
        {
            var link = $"{baseUrl}files/{siteId}/{Uri.EscapeDataString(a.Id)}/{Uri.EscapeDataString(f.Name)}";
            return new JObject
            {
                ["name"] = f.Name, ["pre_signed_link"] = link, ["direct_link"] = link, ["public"] = f.Public,
                ["size"] = System.Text.Encoding.UTF8.GetByteCount(f.Content), ["changed"] = f.Changed.ToString("yyyy-MM-dd HH:mm:ss"),
            };
        }));
    }

    public AddressFile File(int siteId, string id, string name) =>
        Addresses.FirstOrDefault(a => a.SiteId == siteId && a.Id == id)?.Files.FirstOrDefault(f => f.Name == name);

    /// <summary>
    /// Runs a command on a device: arming an area sets its area status, acknowledge marks the alarm seen,
    /// output_high[_1|_2] turns the output on for var seconds (0 turns it off). "6" (installation or
    /// calibration mode, for staff) is passed on; installation mode is logged as test mode on. Each command
    /// is logged with the user who sent it.
    /// </summary>
    public JObject Control(User u, int siteId, string id, string command, string var)
    {
        var s = SiteFor(u, siteId, Access.Control);
        var a = AddressOn(s, id);
        var now = Now;
        if (command == "6")
        {
            if (!u.Has("TECH_STAFF")) throw Forbidden("Staff only");
            if (!a.IsNano2 && a.Type is not (26 or 29)) throw Bad($"{a.Name} has no such mode");
            var mode = var switch { "261" => "Installation mode", "512" => "Calibration mode", _ => $"Mode {var}" };
            Log(s, a, var == "261" ? LogType.ControlTestOn : LogType.Unknown, u, mode, raw: $"6:{var}");
            a.Changed = now;
            return Ok();
        }
        if (!CommandsOf(a).Contains(command))
            throw Bad($"Command {command} is not available for {a.Name}");
        switch (command)
        {
            case "enable_area":
            case "enable_area_home":
            case "disable_area":
                var state = command == "disable_area" ? "disabled" : command == "enable_area" ? "enabled" : "enabled_home";
                a.Status.RemoveAll(k => k.StartsWith("area:"));
                a.Status.Add("area:" + state);
                Log(s, a, command == "disable_area" ? LogType.ControlAreaDisable : command == "enable_area" ? LogType.ControlAreaEnable : LogType.ControlAreaEnableHome, u);
                break;
            case "acknowledge":
                a.Acknowledged = 1;
                Log(s, a, a.HasStatusOf("alarm") ? LogType.AckAlarm : a.HasStatusOf("fault") ? LogType.AckFault
                    : a.HasStatusOf("prealarm") ? LogType.AckPrealarm : LogType.Acknowledge, u);
                break;
            default:
                if (!int.TryParse(var, NumberStyles.Integer, CultureInfo.InvariantCulture, out var secs))
                    throw Bad("var must be the number of seconds");
                secs = Math.Clamp(secs, 0, 300);
                int bits = command == "output_high_1" ? 0x1 : command == "output_high_2" ? 0x2 : a.ActivityMask;
                a.Status.Remove("output:high");
                a.OutputUntil = null;
                a.Samples.RemoveAll(x => x.Time > now);
                if (secs == 0)
                {
                    a.Samples.Add((now, 0));
                    Log(s, a, command == "output_high_1" ? LogType.ControlOutputLow1 : command == "output_high_2" ? LogType.ControlOutputLow2 : LogType.ControlOutputLow, u);
                    break;
                }
                a.Status.Add("output:high");
                a.OutputUntil = now.AddSeconds(secs);
                a.Samples.Add((now, bits));
                a.Samples.Add((now.AddSeconds(secs), 0));
                Log(s, a, command == "output_high_1" ? LogType.ControlOutputHigh1 : command == "output_high_2" ? LogType.ControlOutputHigh2 : LogType.ControlOutputHigh,
                    u, $"{secs} s", status: bits.ToString());
                break;
        }
        a.Changed = now;
        return Ok();
    }

    /// <summary>
    /// Stores settings: with hw the device's (pending in ConfigSent until it takes them), otherwise the
    /// cloud's: name, zone (an area of the site, or "" for none), userinfo_* and every other key; an empty
    /// value removes a key, JSON arrays and objects are kept as JSON.
    /// </summary>
    public JObject ConfigAddress(User u, int siteId, string id, Dictionary<string, string> values)
    {
        var s = SiteFor(u, siteId, Access.Full);
        var a = AddressOn(s, id);
        bool hw = values.Remove("hw", out var h) && h == "true";
        if (values.Count == 0)
            throw Bad("no settings given");
        if (hw)
        {
            foreach (var (k, v) in values)
                a.Sent[k] = ConfigValue(v);
            Log(s, a, LogType.AddressInfoChanged, u, key: "log_config_list_changed", parameters: new JArray { new JArray(values.Keys) });
        }
        else foreach (var (k, v) in values)
        {
            if (k == "name")
            {
                if (string.IsNullOrWhiteSpace(v)) throw Bad("name must not be empty");
                a.Name = v.Trim();
                Log(s, a, LogType.AddressChanged, u, key: "log_address_changed", parameters: new JArray("Name"));
            }
            else if (k == "zone")
            {
                if (v != "" && !SiteAddresses(s).Any(x => x.IsArea && x.Id == v)) throw Bad($"{v} is no area of this site");
                a.ZoneId = v;
                Log(s, a, LogType.ZoneChanged, u, SiteAddresses(s).FirstOrDefault(x => x.Id == v)?.Name ?? "");
            }
            else
            {
                bool removed = v == "";
                if (k.StartsWith("userinfo_"))
                {
                    if (removed) a.UserInfo.Remove(k); else a.UserInfo[k] = v;
                }
                else if (removed) a.Config.Remove(k);
                else a.Config[k] = ConfigValue(v);
                Log(s, a, removed ? LogType.AddressInfoRemoved : LogType.AddressInfoChanged, u,
                    key: removed ? "log_info_removed" : "log_info_changed", parameters: new JArray(k));
            }
        }
        a.Changed = Now;
        return Ok();
    }

    static JToken ConfigValue(string v)
    {
        var t = v.Trim();
        if (t.StartsWith('[') || t.StartsWith('{'))
            try { return Json.Parse(t); } catch (Newtonsoft.Json.JsonException) { }
        return v;
    }

    public JObject ConfigAddressDrawing(User u, int siteId, string id, int drawing)
    {
        var s = SiteFor(u, siteId, Access.Full);
        var a = AddressOn(s, id);
        if (drawing != 0 && !s.Drawings.Any(d => (int?)d["ID"] == drawing))
            throw NotFound($"Drawing {drawing}");
        a.DrawingId = drawing;
        a.Changed = Now;
        return Ok();
    }

    #endregion

    #region Stats

    static DateTime? OrNull(string t) => string.IsNullOrEmpty(t) ? null : ParseTime(t);

    public JObject AddressStats(User u, int siteId, string id, string type, string from, string to)
    {
        var a = AddressOn(SiteFor(u, siteId, Access.View), id);
        var series = a.Stats.Where(x => x.Key == type).SelectMany(x => StatJson(x, OrNull(from) ?? Now.AddDays(-7), OrNull(to) ?? Now));
        return new JObject { ["Address"] = a.Id, ["Series"] = new JArray(series) };
    }

    public JArray SiteStats(User u, int siteId, string from, string to)
    {
        var s = SiteFor(u, siteId, Access.View);
        var reply = new JArray();
        foreach (var a in SiteAddresses(s).Where(a => a.Stats.Count > 0).ToList())
        {
            Refresh(a);
            var series = a.Stats.SelectMany(x => StatJson(x, OrNull(from) ?? Now.AddDays(-7), OrNull(to) ?? Now)).ToList();
            if (series.Count > 0)
                reply.Add(new JObject { ["Address"] = a.Id, ["Series"] = new JArray(series) });
        }
        return reply;
    }

    #endregion

    #region Sites

    public JArray UserSites(User u) =>
        new(Sites.Where(s => s.Users.ContainsKey(u.Name)).Select(s => SiteJson(s, u)));

    /// <summary>Sites of the user's customer and its sub customers, for staff; every site for admins.</summary>
    public JArray CustomerSites(User u) =>
        new(Sites.Where(s => u.Has("ADMIN") || u.IsStaff && Within(s.Owner, u.CustomerId)).Select(s => SiteJson(s, u)));

    public JObject GetSite(User u, int id) => SiteJson(SiteFor(u, id, Access.View), u);

    public JObject GetSiteStatus(User u, int id) => SiteStatusJson(SiteFor(u, id, Access.View));

    public JObject ConfigSite(User u, int id, Dictionary<string, string> f)
    {
        var s = SiteFor(u, id, Access.Full);
        if (f.TryGetValue("name", out var name))
        {
            if (string.IsNullOrWhiteSpace(name)) throw Bad("name must not be empty");
            s.Name = name.Trim();
        }
        if (f.TryGetValue("description", out var v)) s.Description = v;
        if (f.TryGetValue("location", out v)) s.Location = v;
        if (f.TryGetValue("address", out v)) s.Address = v;
        if (f.TryGetValue("city", out v)) s.City = v;
        if (f.TryGetValue("coordinates", out v))
        {
            var parts = v.Split(',');
            if (v != "" && (parts.Length != 2 || !parts.All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _))))
                throw Bad("coordinates must be lat,lng");
            s.Coordinates = v == "" ? null : v;
        }
        if (f.TryGetValue("tempsetpoint", out v))
        {
            if (v != "" && !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw Bad("tempsetpoint must be a number");
            s.TempSetPoint = v == "" ? null : v;
        }
        if (f.TryGetValue("predefinedaccess", out v))
            s.PredefinedAccess = GuestAccessName(v);
        if (f.TryGetValue("allow_guest_sms", out v))
            s.AllowGuestSms = v == "true";
        if (f.TryGetValue("drawings", out v))
            SetDrawings(s, Json.Array(v));
        return Ok();
    }

    static string GuestAccessName(string v) => v switch
    {
        "VIEW" or "0" => "VIEW", "CONTROL" or "1" => "CONTROL", "FULL" or "2" => "FULL", _ => throw Bad("unknown guest access " + v),
    };

    void SetDrawings(Site s, JArray drawings)
    {
        var list = new JArray();
        foreach (var d in drawings.OfType<JObject>())
        {
            if ((int?)d["ID"] is not int did || did <= 0) throw Bad("every drawing needs an ID above 0");
            list.Add(new JObject
            {
                ["ID"] = did, ["Name"] = (string)d["Name"] ?? "", ["ParentID"] = (int?)d["ParentID"] ?? 0,
                ["Coordinates"] = d["Coordinates"]?.DeepClone(), ["Type"] = (string)d["Type"] ?? "",
                ["DisplayType"] = d["DisplayType"]?.DeepClone() ?? 0, ["Image"] = (string)d["Image"] ?? "",
            });
        }
        var ids = list.Select(d => (int)d["ID"]).ToHashSet();
        foreach (var a in SiteAddresses(s).Where(a => a.DrawingId != 0 && !ids.Contains(a.DrawingId)))
        {
            a.DrawingId = 0;
            a.Changed = Now;
        }
        foreach (var gone in s.Images.Keys.Where(k => !ids.Contains(k)).ToList())
            s.Images.Remove(gone);
        s.Drawings = list;
    }

    public JObject UploadDrawingImage(User u, int siteId, int drawingId, byte[] bytes, string contentType, string fileName, string baseUrl)
    {
        var s = SiteFor(u, siteId, Access.Full);
        var d = s.Drawings.OfType<JObject>().FirstOrDefault(x => (int)x["ID"] == drawingId) ?? throw NotFound($"Drawing {drawingId}");
        if (bytes == null || bytes.Length == 0) throw Bad("image missing");
        s.Images[drawingId] = new DrawingImage { Bytes = bytes, ContentType = contentType ?? "application/octet-stream", FileName = fileName };
        // A new name for every upload, so a cached copy of the old image is not shown.
        var url = $"{baseUrl}images/{siteId}/{drawingId}/{Convert.ToHexString(RandomNumberGenerator.GetBytes(4))}{Path.GetExtension(fileName ?? "")}";
        d["Image"] = url;
        d["DisplayType"] = 1;
        return new JObject { ["Image"] = url };
    }

    public JObject DeleteDrawingImage(User u, int siteId, int drawingId)
    {
        var s = SiteFor(u, siteId, Access.Full);
        s.Images.Remove(drawingId);
        if (s.Drawings.OfType<JObject>().FirstOrDefault(x => (int)x["ID"] == drawingId) is JObject d)
            d["Image"] = "";
        return Ok();
    }

    public DrawingImage Image(int siteId, int drawingId) => FindSite(siteId)?.Images.GetValueOrDefault(drawingId);

    public JObject SiteUsers(User u, int siteId)
    {
        var s = SiteFor(u, siteId, Access.View);
        return new JObject { ["SiteID"] = s.Id, ["UserList"] = SiteUserList(s) };
    }

    public JObject ConfigSiteUser(User u, int siteId, string user, string guestAccess)
    {
        var s = SiteFor(u, siteId, Access.Full);
        var target = FindUser(user) ?? Users.FirstOrDefault(x => string.Equals(x.Email, user, StringComparison.OrdinalIgnoreCase))
            ?? throw NotFound("User");
        s.Users[target.Name] = guestAccess == null ? null : GuestAccessName(guestAccess);
        return Ok();
    }

    public JObject DeleteSiteUsers(User u, int siteId, string listJson)
    {
        var s = SiteFor(u, siteId, Access.Full);
        foreach (var name in Json.Array(listJson).Select(t => (string)t))
            if (FindUser(name) is User target) s.Users.Remove(target.Name);
        return Ok();
    }

    Site NewSite(int owner, string name, string description, string location)
    {
        if (string.IsNullOrWhiteSpace(name)) throw Bad("name must not be empty");
        var s = new Site
        {
            Id = Sites.Count == 0 ? 1 : Sites.Max(x => x.Id) + 1, Owner = owner, Name = name.Trim(),
            Description = description ?? "", Location = location ?? "",
        };
        Sites.Add(s);
        return s;
    }

    public JObject CreateSite(User u, string name, string description, string location)
    {
        var s = NewSite(u.CustomerId, name, description, location);
        s.Users[u.Name] = null;
        return new JObject { ["ID"] = s.Id };
    }

    public JObject DeleteSite(User u, int id)
    {
        var s = SiteFor(u, id, Access.Full);
        if (s.Users.TryGetValue(u.Name, out var guest) && guest != null) throw Forbidden("Guests can not delete the site");
        foreach (var a in SiteAddresses(s).ToList())
            RemoveFromSite(a);
        Sites.Remove(s);
        return Ok();
    }

    /// <summary>A share code for the site, valid to the end of the given day; "0" takes it away.</summary>
    public JObject ShareSite(User u, int id, string expireDate)
    {
        var s = SiteFor(u, id, Access.Full);
        if (expireDate == "0")
        {
            s.ShareCode = null;
            s.ShareExpire = null;
            return Ok();
        }
        if (!DateTime.TryParseExact(expireDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day))
            throw Bad("expiredate must be yyyy-MM-dd or 0");
        if (day.AddDays(1) <= Now)
            throw Bad("expiredate is in the past");
        string code;
        do code = RandomNumberGenerator.GetString(CodeChars, 6);
        while (Sites.Any(x => x.ShareCode == code));
        s.ShareCode = code;
        s.ShareExpire = day.AddDays(1);
        return new JObject { ["ShareID"] = code, ["ShareIDExpireDate"] = day.ToString("yyyy-MM-dd") };
    }

    Site SiteOfCode(string code)
    {
        var s = Sites.FirstOrDefault(x => x.ShareCode != null && string.Equals(x.ShareCode, code?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (s == null || s.ShareExpire <= Now)
            throw new ApiException(404, "invalid_code", "The code is not valid");
        return s;
    }

    public JObject SendCode(User u, int id, string email)
    {
        var s = SiteFor(u, id, Access.Full);
        if (!IsEmail(email)) throw Bad("email invalid");
        if (s.ShareCode == null || s.ShareExpire <= Now) throw Bad("the site has no share code");
        SendMail(email.Trim(), $"Join {s.Name}", $"{u.Name} invites you to {s.Name}. Code: {s.ShareCode}, valid to {s.ShareExpire:yyyy-MM-dd}.");
        return Ok();
    }

    public JObject SiteFromCode(User u, string code)
    {
        var s = SiteOfCode(code);
        return new JObject
        {
            ["SiteID"] = s.Id, ["Owner"] = s.Owner, ["Name"] = s.Name, ["Description"] = s.Description, ["Location"] = s.Location,
            ["Address"] = s.Address, ["City"] = s.City, ["PredefinedAccess"] = s.PredefinedAccess,
        };
    }

    /// <summary>Joins the site of the code as a guest with the site's predefined access.</summary>
    public JObject UseCode(User u, string code)
    {
        var s = SiteOfCode(code);
        s.Users.TryAdd(u.Name, s.PredefinedAccess);
        Log(s, null, LogType.Unknown, u, $"{u.Name} joined with a share code", raw: "usecode");
        return Ok();
    }

    #endregion

    #region Actions and receivers

    public JArray Actions(User u, int siteId) => new(SiteFor(u, siteId, Access.View).Actions.Select(x => ActionJson(siteId, x)));

    public JArray Receivers(User u, int siteId) => new(SiteFor(u, siteId, Access.View).Receivers.Select(x => ReceiverJson(siteId, x)));

    public JObject UpsertAction(User u, int siteId, string actionId, string address, string triggersJson, string receiversJson)
    {
        var s = SiteFor(u, siteId, Access.Full);
        address = string.IsNullOrEmpty(address) ? "*" : address;
        if (address != "*" && !SiteAddresses(s).Any(a => a.Id == address)) throw NotFound($"Address {address}");
        var receivers = Json.Array(receiversJson ?? "[]").Select(t => (int)t).ToList();
        foreach (var missing in receivers.Where(r => s.Receivers.All(x => x.Id != r)))
            throw NotFound($"Receiver {missing}");
        var action = actionId == null ? null : s.Actions.FirstOrDefault(x => x.Id.ToString() == actionId) ?? throw NotFound($"Action {actionId}");
        if (action == null)
            s.Actions.Add(action = new ActionRecord { Id = s.Actions.Count == 0 ? 1 : s.Actions.Max(x => x.Id) + 1, Owner = u.Name });
        action.Address = address;
        action.Triggers = Json.Array(triggersJson ?? "[]").Select(t => (string)t).ToList();
        action.Receivers = receivers;
        return new JObject { ["ID"] = action.Id };
    }

    public JObject UpsertReceiver(User u, int siteId, string receiverId, string sms, string email, string users)
    {
        var s = SiteFor(u, siteId, Access.Full);
        var r = receiverId == null ? null : s.Receivers.FirstOrDefault(x => x.Id.ToString() == receiverId) ?? throw NotFound($"Receiver {receiverId}");
        if (r == null)
            s.Receivers.Add(r = new ReceiverRecord { Id = s.Receivers.Count == 0 ? 1 : s.Receivers.Max(x => x.Id) + 1, Owner = u.Name });
        List<string> List(string json) => Json.Array(json ?? "[]").Select(t => (string)t).ToList();
        r.Sms = List(sms);
        r.Email = List(email);
        r.Users = List(users);
        return new JObject { ["ID"] = r.Id };
    }

    public JObject DeleteAction(User u, int siteId, string id)
    {
        SiteFor(u, siteId, Access.Full).Actions.RemoveAll(x => x.Id.ToString() == id);
        return Ok();
    }

    public JObject DeleteReceiver(User u, int siteId, string id)
    {
        var s = SiteFor(u, siteId, Access.Full);
        s.Receivers.RemoveAll(x => x.Id.ToString() == id);
        foreach (var action in s.Actions)
            action.Receivers.RemoveAll(r => r.ToString() == id);
        return Ok();
    }

    #endregion

    #region Customers

    public JArray AlarmCentralList() =>
        new(AlarmCentrals.Select(c => new JObject { ["ID"] = c.Id, ["Require2FV"] = c.Require2FV, ["Name"] = c.Name }));

    Customer CustomerFor(User u, int id, bool manage)
    {
        var c = Customers.FirstOrDefault(x => x.Id == id) ?? throw NotFound($"Customer {id}");
        if (!CanManage(u, id) && (manage || id != u.CustomerId)) throw Forbidden();
        return c;
    }

    public JArray GetCustomers(User u)
    {
        if (!u.Has("CUSTOMER_ADMIN")) throw Forbidden();
        return new JArray(Customers.Where(c => CanManage(u, c.Id)).Select(CustomerJson));
    }

    public JObject GetCustomer(User u, int id) => CustomerJson(CustomerFor(u, id, false));

    public JObject CreateCustomer(User u, string name, string customId)
    {
        if (!u.Has("CUSTOMER_ADMIN")) throw Forbidden();
        if (string.IsNullOrWhiteSpace(name)) throw Bad("name must not be empty");
        var c = new Customer { Id = Customers.Max(x => x.Id) + 1, ParentId = u.CustomerId, Name = name.Trim(), CustomId = customId, Created = Now };
        Customers.Add(c);
        return CustomerJson(c);
    }

    public JObject EditCustomer(User u, int id, Dictionary<string, string> f)
    {
        var c = CustomerFor(u, id, true);
        if (f.TryGetValue("name", out var v)) c.Name = v;
        if (f.TryGetValue("custom_id", out v)) c.CustomId = v;
        if (f.TryGetValue("contact_name", out v)) c.ContactName = v;
        if (f.TryGetValue("contact_email", out v)) c.ContactEmail = v;
        if (f.TryGetValue("contact_phone", out v)) c.ContactPhone = v;
        return CustomerJson(c);
    }

    public JArray CustomerSiteList(User u, int id)
    {
        CustomerFor(u, id, true);
        return new JArray(Sites.Where(s => s.Owner == id).Select(s => SiteJson(s, u)));
    }

    public JObject CreateCustomerSite(User u, int id, string name)
    {
        CustomerFor(u, id, true);
        return SiteJson(NewSite(id, name, "", ""), u);
    }

    public JArray CustomerUsers(User u, int id)
    {
        CustomerFor(u, id, true);
        return new JArray(Users.Where(x => x.CustomerId == id).Select(UserJson));
    }

    /// <summary>A new user named by the email, who gets a mail with a code to set a password.</summary>
    public JObject CreateCustomerUser(User u, int id, string email)
    {
        CustomerFor(u, id, true);
        if (!IsEmail(email)) throw Bad("email invalid");
        if (FindUser(email.Trim()) != null) throw new ApiException(409, "username_taken", "A user with that name exists");
        var user = new User
        {
            Name = email.Trim(), Email = email.Trim(), CustomerId = id, Rights = { "USER" },
            Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
        };
        Users.Add(user);
        SendMail(user.Email, "Welcome", $"An account {user.Name} was made for you. Set a password with code {NewResetToken(user)}.");
        return UserJson(user);
    }

    #endregion
}
