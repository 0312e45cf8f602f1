// Stand-in for the cloud API: the records the cloud keeps (customers, users, sites, addresses with their
// stats and status samples, logs, alarm actions and receivers, mails it sent). Store holds them in memory.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer.State;

/// <summary>An error the API answers with {ErrorCode, ErrorMessage}.</summary>
public class ApiException(int http, string code, string message) : Exception(message)
{
    public int Http { get; } = http;
    public string Code { get; } = code;
}

/// <summary>JSON text read as it is written: dates stay text.</summary>
public static class Json
{
    static readonly JsonSerializerSettings Settings = new() { DateParseHandling = DateParseHandling.None };
    public static JToken Parse(string text) => JsonConvert.DeserializeObject<JToken>(text, Settings) ?? throw new JsonException("empty JSON");
    public static JArray Array(string text) => Parse(text) as JArray ?? throw new JsonException("a JSON array is needed");
}

/// <summary>The server's numeric log types, sent as TypeData (the app's LogType enum).</summary>
public enum LogType
{
    Unknown = 0,
    Alarm = 1, AlarmRestored = 2, Fault = 3, FaultRestored = 4, Prealarm = 5, PrealarmRestored = 6,
    Disabled = 7, Enabled = 8, AckAlarm = 9, AckFault = 10, AckPrealarm = 11,
    AddressChanged = 12, AddressInfoChanged = 13, AddressInfoRemoved = 14, ZoneChanged = 15,
    AreaDisabled = 16, AreaEnabled = 17, AreaEnabledHome = 18,
    ControlAreaDisable = 19, ControlAreaEnable = 20, ControlAreaEnableHome = 21,
    OutputHigh = 22, OutputLow = 23, ControlOutputHigh = 24, ControlOutputLow = 25,
    ControlOutputHigh1 = 26, ControlOutputLow1 = 27, ControlOutputHigh2 = 28, ControlOutputLow2 = 29,
    DoorOpen = 30, DoorClosed = 31, DoorLocked = 32, DoorUnlocked = 33, DoorBlocked = 34,
    ControlDoorOpen = 35, ControlDoorBlock = 36, ControlDoorLock = 37, ControlDoorUnlock = 38,
    ControlInputDisable = 39, ControlInputEnable = 40, ControlTestOff = 41, ControlTestOn = 42,
    Acknowledge = 43, GetInfo = 44, Reset = 45, LacEvent = 46, LacEventFail = 47,
    SmsServiceRequest = 48, MailServiceRequest = 49,
}

/// <summary>What a user may do on a site: members have Full, guests what their guest access gives.</summary>
public enum Access { None, View, Control, Full }

public class Customer
{
    public int Id;
    public int? ParentId;
    public string Name, CustomId, ContactName, ContactEmail, ContactPhone;
    public DateTime Created;
    public JToken Licenses;
}

public class User
{
    public string Name, Password, Email = "", Sms = "", Locale = "en";
    public int CustomerId;
    public List<string> Rights = new();

    /// <summary>USER is everyone's and ADMIN holds every right, as the app reads them.</summary>
    public bool Has(string right) => right == "USER" || Rights.Contains(right) || Rights.Contains("ADMIN");
    public bool IsStaff => Has("TECH_STAFF") || Has("CUSTOMER_ADMIN");
}

public class Session
{
    public string User;
    public DateTime LastUsed;
}

public class PushToken
{
    public string DeviceId, User, Token, Os, OsVersion, AppVersion, Version;
    public DateTime Updated;
}

public class Mail
{
    public DateTime Time;
    public string To, Subject, Body;
}

public class AlarmCentral
{
    public int Id;
    public string Name;
    public bool Require2FV;
}

public class Site
{
    public int Id, Owner;
    public string Name, Description = "", Location = "", Address = "", City = "", Coordinates, TempSetPoint, ConsumptionReport = "0";
    public string PredefinedAccess = "VIEW";
    public bool AllowGuestSms;
    public string ShareCode;
    public DateTime? ShareExpire;
    public JArray Drawings = new();
    /// <summary>User name to guest access (VIEW, CONTROL, FULL), or null for a member.</summary>
    public Dictionary<string, string> Users = new();
    public List<LogRecord> Logs = new();
    public List<ActionRecord> Actions = new();
    public List<ReceiverRecord> Receivers = new();
    public Dictionary<int, DrawingImage> Images = new();
}

public class DrawingImage
{
    public byte[] Bytes;
    public string ContentType, FileName;
}

public class Address
{
    public string Id, Name, System = "LORA", SystemName = "", SignalType = "", ZoneId = "";
    /// <summary>0 while the device is on no site (known to the cloud, e.g. for scanning).</summary>
    public int SiteId;
    /// <summary>The device type code (the app's DeviceType); -2 for areas, -1 for gateways.</summary>
    public int Type;
    public int DrawingId, TxBase, Acknowledged;
    /// <summary>Status keys such as "alarm:fire" or "area:enabled"; none means normal.</summary>
    public List<string> Status = new();
    public Dictionary<string, string> Extra = new();
    public Dictionary<string, JToken> Config = new(), Sent = new();
    public Dictionary<string, string> UserInfo = new();
    /// <summary>Commands the hardware takes (e.g. output_high); acknowledge and arming are added by state.</summary>
    public List<string> Commands = new();
    public List<StatSeries> Stats = new();
    /// <summary>Raw status words the device reported (bit masks), from which the app draws activity.</summary>
    public List<(DateTime Time, int Status)> Samples = new();
    public List<AddressFile> Files = new();
    public DateTime Changed, LastSeen;
    public DateTime? OutputUntil;

    public bool IsArea => Id.Contains(".VIRTUAL.AREA.");
    public bool IsDoor => Type is 2 or 21;
    public bool IsNano2 => Type is >= 20 and <= 31 or 7;

    /// <summary>The status bit that marks activity (motion, door open, siren...) per device type.</summary>
    public int ActivityMask => Type switch
    {
        1 or 2 or 8 => 0x100, 20 => 0x2, 21 or 4 or 7 => 0x1, 23 => 0x8, 3 => 0x200, 22 => 0x4, 5 or 24 => 0xf, _ => 0,
    };

    public bool HasStatusOf(string type) => Status.Any(k => k == type || k.StartsWith(type + ":"));
}

public class AddressFile
{
    public string Name, Content;
    public DateTime Changed;
    public bool Public;
}

public class LogRecord
{
    public DateTime Time;
    public int SiteId;
    public string AddressId = "", AddressName = "-", User = "", Info = "", InfoRaw = "", Status = "0", Key;
    public JArray Params;
    public LogType Type;
}

public class ActionRecord
{
    public int Id;
    public string Address, Owner;
    public List<string> Triggers = new();
    public List<int> Receivers = new();
}

public class ReceiverRecord
{
    public int Id;
    public string Owner;
    public List<string> Sms = new(), Email = new(), Users = new();
    public string Name => Sms.Concat(Email).Concat(Users).FirstOrDefault() ?? "";
}

/// <summary>
/// One stat of an address, a reading every half hour. Readings are made up as time passes, the same for the
/// same address, key and time: levels follow a daily curve around Base, counters (water, energy) add Base
/// per day with morning and evening peaks.
/// </summary>
public class StatSeries
{
    public static readonly TimeSpan Step = TimeSpan.FromMinutes(30);
    public string AddressId, Key, Name, Unit;
    public double Base;
    public List<(long Ms, double Value)> Points = new();

    public bool Cumulative => Key is "extra_raw_water" or "extra_raw_energy";

    public static long ToMs(DateTime utc) => (long)(utc - DateTime.UnixEpoch).TotalMilliseconds;
    public static DateTime FromMs(long ms) => DateTime.UnixEpoch.AddMilliseconds(ms);

    /// <summary>Adds the readings due up to until; a new series starts seven days back. Returns how many.</summary>
    public int FillTo(DateTime until)
    {
        var next = Points.Count == 0
            ? new DateTime(until.AddDays(-7).Ticks / Step.Ticks * Step.Ticks, DateTimeKind.Utc)
            : FromMs(Points[^1].Ms) + Step;
        int added = 0;
        for (; next <= until; next += Step, added++)
            Points.Add((ToMs(next), Reading(next)));
        return added;
    }

    double Reading(DateTime t)
    {
        double h = t.TimeOfDay.TotalHours;
        double noise = Noise(AddressId + Key, t.Ticks / Step.Ticks);
        if (Cumulative)
        {
            double last = Points.Count == 0 ? Math.Round(Base * 40) : Points[^1].Value;
            double profile = 0.4 + 1.6 * Math.Exp(-(h - 7.5) * (h - 7.5) / 2) + 1.8 * Math.Exp(-(h - 19) * (h - 19) / 3);
            return Math.Round(last + Base / 48 * profile * (1 + 0.2 * noise), 2);
        }
        double amp = Key switch
        {
            "extra_raw_temp" => Base < 12 ? 5 : 2,
            "extra_raw_humid" or "extra_raw_humid_extern" => -8,
            "extra_raw_pressure" => 0.05,
            _ => 0.25 * Base,
        };
        double v = Base + amp * Math.Sin(2 * Math.PI * (h - 9) / 24) + 0.15 * Math.Abs(amp) * noise;
        return Math.Round(v, Key == "extra_raw_temp" ? 1 : 2);
    }

    /// <summary>A fixed number in -1..1 for a text and a slot.</summary>
    static double Noise(string text, long slot)
    {
        ulong x = 1469598103934665603;
        foreach (char c in text) x = (x ^ c) * 1099511628211;
        x ^= (ulong)slot * 0x9E3779B97F4A7C15;
        x ^= x >> 33; x *= 0xff51afd7ed558ccd; x ^= x >> 33;
        return x % 20001 / 10000.0 - 1;
    }

    public IEnumerable<(long Ms, double Value)> Between(DateTime from, DateTime to)
    {
        long f = ToMs(from), t = ToMs(to);
        return Points.Where(p => p.Ms >= f && p.Ms <= t);
    }

    /// <summary>The reading closest before the time, if any.</summary>
    public (long Ms, double Value)? At(DateTime time)
    {
        long ms = ToMs(time);
        var before = Points.Where(p => p.Ms <= ms).ToList();
        return before.Count == 0 ? null : before[^1];
    }
}
