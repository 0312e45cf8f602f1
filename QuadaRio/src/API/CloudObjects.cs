/*
 * Holds the data objects read from a cloud API with Newtonsoft.Json, plus a generic base for
 * objects that are refreshed in place from newer copies. CloudObject<T> stamps each instance with
 * the UTC time it was deserialized. UpdateFrom copies state only from a copy stamped no earlier
 * than itself, then raises binding and ObjectChanged notifications. LogEntry turns raw JSON fields
 * into a typed LogType while it is deserialized, builds localized display text from translation
 * keys and parameters, and merges two log lists without duplicates, newest first. The remaining
 * classes are mostly data holders whose JsonProperty attributes map wire names onto property
 * names, and CloudException carries an error code with optional extra data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuadaRio.Resources;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.API
{
    /// <summary>
    /// The self-referencing constraint T : CloudObject&lt;T&gt; lets DoUpdateFrom, UpdateFrom and
    /// ObjectChanged be typed to the concrete subclass instead of the base.
    /// </summary>
    [Serializable]
    public abstract class CloudObject<T> : BindableObject where T : CloudObject<T>
    {
        /// <summary>
        /// Subclasses copy their own state from other here. Only UpdateFrom calls it, after the
        /// freshness check, and UpdateFrom then adopts the timestamp and raises notifications, so
        /// implementations need to do neither.
        /// </summary>
        protected abstract void DoUpdateFrom(T other);

        /// <summary>
        /// Excluded from JSON, so after deserialization it stays null until code inside the
        /// assembly assigns it, or it is passed to the constructor.
        /// </summary>
        [JsonIgnore]
        public Cloud Cloud { get; internal set; }

        public CloudObject() { }

        public CloudObject(Cloud cloud)
        {
            Cloud = cloud;
        }

        /// <summary>
        /// Never read from the payload. OnDeserialized sets it. An instance built in code keeps
        /// DateTime.MinValue, so any deserialized copy counts as newer than it.
        /// </summary>
        [JsonIgnore]
        public DateTime SerializationTimestamp { get; set; }

        /// <summary>
        /// Json.NET calls this after populating the object. Stamping with the current UTC time
        /// means a copy fetched later wins in UpdateFrom.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            SerializationTimestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// other must not be null, because its timestamp is read. Passing the same instance returns
        /// at once. For example, if this is stamped 10:00:05 and other 10:00:02, the call returns
        /// with nothing changed. Equal stamps still update.
        /// </summary>
        public void UpdateFrom(T other)
        {
            if (other == this)
                return;

            if (SerializationTimestamp > other.SerializationTimestamp)
                return;

            DoUpdateFrom(other);
            // Adopting other's stamp means an even older copy that arrives afterwards is rejected
            // by the check above.
            SerializationTimestamp = other.SerializationTimestamp;
            OnObjectChanged();
        }

        public event Action<T> ObjectChanged;
        public virtual void OnObjectChanged()
        {
            // A null property name tells bindings that every property may have changed, since
            // DoUpdateFrom can touch any of them. The typed event fires afterwards with this cast
            // to T.
            OnPropertyChanged(null);
            ObjectChanged?.Invoke(this as T);
        }
    }

    /// <summary>
    /// Only id, parent_id and name have explicit JSON names. The other properties use their own
    /// names as keys, and Licenses is kept as an untyped JToken.
    /// </summary>
    [Serializable]
    public class CustomerInfo
    {
        [JsonProperty("id")]
        public int ID { get; set; }

        [JsonProperty("parent_id")]
        public int? ParentID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        public string ContactName { get; set; }

        public string ContactEmail { get; set; }

        public string ContactPhone { get; set; }

        public string Created { get; set; }

        public JToken Licenses { get; set; }

        public string CustomID { get; set; }
    }

    public class CloudException : Exception
    {
        /// <summary>
        /// Without a message, the text is the translation of "error_" plus the code name, with the
        /// bare code name as fallback. The passed dictionary itself, not a copy, gets the code
        /// under "ErrorCode" through AddIfNotContains. When no dictionary is given, AdditionalData
        /// stays null.
        /// </summary>
        public CloudException(ErrorCodes code, string message = null, Exception err = null, Dictionary<string, string> additionalData = null)
            : base(message ?? App.TranslateCode("error_" + code.ToString(), code.ToString()), err)
        {
            Code = code;
            AdditionalData = additionalData;
            AdditionalData?.AddIfNotContains("ErrorCode", code.ToString());
        }

        public ErrorCodes Code { get; set; }

        /// <summary>
        /// AdditionalData is a key-value map for attaching additional information to this Exception 
        /// for reference purposes on the calling end.
        /// </summary>
        public Dictionary<string, string> AdditionalData { get; set; }
    }

    [Serializable]
    public class LogEntry
    {
        /// <summary>
        /// The wire names are crossed over: "Address" fills AddressName, "AddressRaw" fills
        /// Address, "Info" fills RawInfo, and "InfoRaw" fills RawStatus.
        /// </summary>
        [JsonProperty("Address")]
        public string AddressName { get; set; }

        [JsonProperty("AddressRaw")]
        public string Address { get; set; }

        [JsonProperty("Info")]
        public string RawInfo { get; set; }

        [JsonProperty("InfoRaw")]
        public string RawStatus { get; set; }

        public string User { get; set; }
        public string Timestamp { get; set; }
        public int? SiteID { get; set; }
        public string Status { get; set; }

        [JsonProperty("translation_key")]
        public string TranslationKey { get; set; }

        [JsonProperty("translation_params")]
        public List<JToken> TranslationParams { get; set; }

        [JsonProperty("Type")]
        public string RawType { get; set; }

        [JsonProperty("TypeData")]
        public string TypeDataText { get; set; }

        /// <summary>
        /// Derived from TypeDataText in OnDeserialized. The JSON "Type" field only fills RawType,
        /// which TypeText uses as its fallback.
        /// </summary>
        [JsonIgnore]
        public LogType Type { get; set; }

        [JsonIgnore]
        public string Info
        {
            get
            {
                // Entries without a translation key show their raw text unchanged.
                if (string.IsNullOrEmpty(TranslationKey))
                    return RawInfo;

                // For LAC events, non-empty raw info wins over translation. RawInfo must not be
                // null once a key is present, because its Length is read here.
                if (RawInfo.Length > 0)
                    switch (Type)
                    {
                        case LogType.LacEvent:
                        case LogType.LacEventFail:
                            return RawInfo;
                    }

                var parameters = new List<object>();

                // Strings pass through, and arrays are joined with ", ", so ["a","b"] becomes "a,
                // b". None and Null become "", and other token types use their JSON text.
                if (TranslationParams != null)
                    parameters.AddRange(TranslationParams.Select(o => {

                        switch (o.Type)
                        {
                            case JTokenType.String:
                                return o.ToObject<string>();
                            case JTokenType.Array:
                                return string.Join(", ", o.ToObject<string[]>() ?? Array.Empty<string>()) ?? "";
                            case JTokenType.None:
                                return "";
                            case JTokenType.Null:
                                return "";
                            default:
                                return o.ToString();
                        }
                     }));

                // For these keys, the first parameter is itself a translation key. It is
                // translated, with itself as fallback, so these keys need at least one parameter.
                switch (TranslationKey)
                {
                    case "log_info_changed":
                    case "log_info_removed":
                    case "log_address_changed":
                    case "log_config_list_changed":
                        parameters[0] = App.TranslateCode(parameters[0] as string, parameters[0] as string);
                        break;
                }


                // An unknown key formats the literal "Invalid translation key". Placeholders
                // beyond the parameter count make string.Format throw.
                var txt = string.Format(App.TranslateCode(TranslationKey, null) ?? "Invalid translation key",
                        parameters.ToArray()
                    );

                // Text identical to TypeText yields an empty string.
                if (txt == TypeText)
                    return "";
                return txt;
            }
        }

        /// <summary>
        /// Control* types share labels with their state counterparts, for example ControlDoorLock
        /// and DoorLocked. Numbered outputs fill 1 or 2 into a shared pattern. Any other value,
        /// including Unknown, falls back to RawType.
        /// </summary>
        [JsonIgnore]
        public string TypeText
        {
            get
            {
                switch (Type)
                {
                    case LogType.Alarm:
                        return I18n.log_type_alarm;

                    case LogType.AlarmRestored:
                        return I18n.log_type_alarm_restored;

                    case LogType.Fault:
                        return I18n.log_type_fault;

                    case LogType.FaultRestored:
                        return I18n.log_type_fault_restored;

                    case LogType.Prealarm:
                        return I18n.log_type_prealarm;

                    case LogType.PrealarmRestored:
                        return I18n.log_type_prealarm_restored;

                    case LogType.AddressChanged:
                        return I18n.log_type_address_changed;

                    case LogType.AddressInfoChanged:
                        return I18n.log_type_address_info_changed;
                    case LogType.AddressInfoRemoved:
                        return I18n.log_type_address_info_removed;

                    case LogType.ZoneChanged:
                        return I18n.log_type_zone_changed;

                    case LogType.AreaDisabled:
                        return I18n.log_area_disabled;

                    case LogType.AreaEnabled:
                        return I18n.log_area_enabled;

                    case LogType.AreaEnabledHome:
                        return I18n.log_area_enabled_home;

                    case LogType.ControlAreaDisable:
                        return I18n.log_area_disabled;

                    case LogType.ControlAreaEnable:
                        return I18n.log_area_enabled;

                    case LogType.ControlAreaEnableHome:
                        return I18n.log_area_enabled_home;

                    case LogType.ControlOutputHigh:
                        return I18n.log_output_high;

                    case LogType.ControlOutputLow:
                        return I18n.log_output_low;

                    case LogType.ControlOutputHigh1:
                        return string.Format(I18n.log_output_x_high, 1);

                    case LogType.ControlOutputLow1:
                        return string.Format(I18n.log_output_x_low, 1);

                    case LogType.ControlOutputHigh2:
                        return string.Format(I18n.log_output_x_high, 2);

                    case LogType.ControlOutputLow2:
                        return string.Format(I18n.log_output_x_low, 2);

                    case LogType.LacEvent:
                        return I18n.log_lac_successful_transfer;

                    case LogType.LacEventFail:
                        return I18n.log_lac_failed_transfer;

                    case LogType.Disabled:
                        return I18n.log_type_disabled;

                    case LogType.Enabled:
                        return I18n.log_type_enabled;

                    case LogType.AckAlarm:
                        return I18n.log_type_alarm_ack;

                    case LogType.AckFault:
                        return I18n.log_type_fault_ack;

                    case LogType.AckPrealarm:
                        return I18n.log_type_prealarm_ack;

                    case LogType.OutputHigh:
                        return I18n.log_output_high;

                    case LogType.OutputLow:
                        return I18n.log_output_low;

                    case LogType.DoorOpen:
                        return I18n.log_door_open;

                    case LogType.DoorClosed:
                        return I18n.log_door_closed;

                    case LogType.DoorLocked:
                        return I18n.log_door_lock;

                    case LogType.DoorUnlocked:
                        return I18n.log_door_unlock;

                    case LogType.DoorBlocked:
                        return I18n.log_door_block;

                    case LogType.ControlDoorOpen:
                        return I18n.log_door_open;

                    case LogType.ControlDoorBlock:
                        return I18n.log_door_block;

                    case LogType.ControlDoorLock:
                        return I18n.log_door_lock;

                    case LogType.ControlDoorUnlock:
                        return I18n.log_door_unlock;

                    case LogType.ControlInputDisable:
                        return I18n.log_input_disabled;

                    case LogType.ControlInputEnable:
                        return I18n.log_input_enabled;

                    case LogType.ControlTestOff:
                        return I18n.log_test_disabled;

                    case LogType.ControlTestOn:
                        return I18n.log_test_enabled;

                    case LogType.Acknowledge:
                        return I18n.log_acknowledge;

                    case LogType.GetInfo:
                        return I18n.log_get_info;

                    case LogType.Reset:
                        return I18n.log_reset;

                    default:
                        return RawType;
                }
            }
        }

        [JsonIgnore]
        public bool HasAddress => !string.IsNullOrWhiteSpace(Address);

        [JsonIgnore]
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Parsed on every read. It throws if Status is null or not an integer.
        /// </summary>
        [JsonIgnore]
        public int IntStatus => int.Parse(Status);

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            // A "-" address name is normalized to empty.
            if (AddressName == "-")
                AddressName = "";

            // Any integer in TypeData is cast to LogType without checking that it is defined, so
            // "12" becomes (LogType)12. Missing or non-numeric text gives Unknown.
            if (!string.IsNullOrWhiteSpace(TypeDataText) && int.TryParse(TypeDataText, out var i))
                Type = (LogType)i;
            else
                Type = LogType.Unknown;

            // The timestamp is parsed culture-independently, treated as UTC when it carries no
            // zone, then shown in local time. A null or unparsable Timestamp makes deserialization
            // throw.
            DateTime = DateTime.Parse(Timestamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal).ToLocalTime();
        }

        /// <summary>
        /// If one source is null, the other comes back as is, neither deduplicated nor sorted.
        /// Otherwise Union keeps the first of each set of equal entries, taking source1 before
        /// source2, and the result is sorted newest first. The query is lazy and runs again on each
        /// enumeration.
        /// </summary>
        public static IEnumerable<LogEntry> Merge(IEnumerable<LogEntry> source1, IEnumerable<LogEntry> source2)
        {
            if (source1 == null && source2 == null)
                return Array.Empty<LogEntry>();

            if (source1 == null)
                return source2;

            if (source2 == null)
                return source1;

            return source1.Union(source2, new Comparer())
                .OrderByDescending(entry => entry.DateTime);
        }

        /// <summary>
        /// Two entries count as equal when their displayed texts and raw fields match. SiteID, User
        /// and Type are compared only through TypeText.
        /// </summary>
        private class Comparer : IEqualityComparer<LogEntry>
        {
            public bool Equals(LogEntry x, LogEntry y)
            {
                // Two nulls are equal, and a null is never equal to a non-null entry.
                if (x == null || y == null)
                    return x == y;

                // Info and TypeText are computed on each comparison, so translation and formatting
                // run for every pair checked.
                return
                    x.TypeText == y.TypeText &&
                    x.AddressName == y.AddressName &&
                    x.Address == y.Address &&
                    x.Info == y.Info &&
                    x.RawStatus == y.RawStatus &&
                    x.Status == y.Status &&
                    x.Timestamp == y.Timestamp;
            }

            public int GetHashCode(LogEntry obj)
            {
                // XOR over the same fields that Equals uses, with null counted as 0, so entries
                // that are equal always hash alike.
                return
                    (obj.TypeText?.GetHashCode() ?? 0) ^
                    (obj.AddressName?.GetHashCode() ?? 0) ^
                    (obj.Address?.GetHashCode() ?? 0) ^
                    (obj.Info?.GetHashCode() ?? 0) ^
                    (obj.RawStatus?.GetHashCode() ?? 0) ^
                    (obj.Status?.GetHashCode() ?? 0) ^
                    (obj.Timestamp?.GetHashCode() ?? 0);
            }
        }
    }

    [Serializable]
    public class RawStatData
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string ExtraKey { get; set; }
        /// <summary>
        /// Kept as a two-dimensional array of doubles, as delivered.
        /// </summary>
        public double[,] Data { get; set; }

        [JsonIgnore]
        public string SeriesKey => ExtraKey + ":" + Description;
    }

    [Serializable]
    public class ReceiverInfo
    {
        /// <summary>
        /// The JSON "Id" fills ReceiverID.
        /// </summary>
        [JsonProperty("Id")]
        public int ReceiverID { get; set; }
        public int SiteID { get; set; }
        public string Owner { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// These lists start empty, so they are non-null when the payload omits them.
        /// </summary>
        public List<string> SmsList { get; set; } = new List<string>();
        public List<string> EmailList { get; set; } = new List<string>();
        public List<string> UserList { get; set; } = new List<string>();
    }

    [Serializable]
    public class S3File
    {
        /// <summary>
        /// Snake-case wire names map to PascalCase properties. Changed stays as the raw string.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("pre_signed_link")]
        public string PreSignedLink { get; set; }

        [JsonProperty("direct_link")]
        public string DirectLink { get; set; }

        [JsonProperty("public")]
        public bool Public { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("changed")]
        public string Changed { get; set; }
    }

    [Serializable]
    public class SiteInfo
    {
        public int SiteID { get; set; }

        /// <summary>
        /// The JSON "Owner" holds a numeric ID.
        /// </summary>
        [JsonProperty("Owner")]
        public int OwnerID { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public String Address { get; set; }
        public String City { get; set; }

        /// <summary>
        /// Read and written through PositionConverter. Null means the site has no coordinates.
        /// </summary>
        [JsonConverter(typeof(Utils.Converters.PositionConverter))]
        public Position? Coordinates { get; set; }

        public string InfoText { get; set; }
        public string TempSetPoint { get; set; }
        public string ConsumptionReport { get; set; }
        public StatusInfo Status { get; set; }
        public DrawingInfo[] Drawings { get; set; }
        public int AddressCount { get; set; }

        [JsonProperty("AddressList")]
        public string[] AddressIDs { get; set; }

        /// <summary>
        /// The share ID and its expiry are exposed under site-code names, and the expiry stays a
        /// string.
        /// </summary>
        [JsonProperty("ShareID")]
        public string SiteCode { get; set; }

        [JsonProperty("ShareIDExpireDate")]
        public string SiteCodeExpireDate { get; set; }

        [JsonProperty("PredefinedAccess")]
        public GuestAccess DefaultGuestAccess { get; set; }
        public bool AllowGuestSMS { get; set; }
        public SiteUserInfo[] UserList { get; set; }
        /// <summary>
        /// Any JSON key without a matching property is collected here, and Json.NET writes it back
        /// when the object is serialized.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JToken> ExtraKeys { get; set; }

        [Serializable]
        public class StatusInfo
        {
            public struct DivergentCountInfo
            {
                public int Alarm { get; set; }
                public int Fault { get; set; }
                public int Disabled { get; set; }
            }

            public DivergentCountInfo DivergentCount { get; set; }
            public string[] StatusLabels { get; set; }

            [JsonIgnore]
            public bool AnyAlarms => DivergentCount.Alarm > 0 || DivergentCount.Fault > 0 || DivergentCount.Disabled > 0;
        }

        [Serializable]
        public struct DrawingInfo
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public int ParentID { get; set; }

            /// <summary>
            /// Uses the same converter and null meaning as SiteInfo.Coordinates.
            /// </summary>
            [JsonConverter(typeof(Utils.Converters.PositionConverter))]
            public Position? Coordinates { get; set; }
            public string Type { get; set; }
            public DrawingDisplayType DisplayType { get; set; }
            public string Image { get; set; }
        }
    }

    [Serializable]
    public struct SiteUserInfo
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public string SMS { get; set; }
        public int CustomerID { get; set; }
        /// <summary>
        /// Nullable, so a missing access level differs from the enum's default value.
        /// </summary>
        public GuestAccess? GuestAccess { get; set; }
    }

    [Serializable]
    public struct StatusItem
    {
        [JsonProperty("Status")]
        public StatusType Type { get; set; }

        [JsonProperty("StatusType")]
        public string StatusType { get; set; }

        /// <summary>
        /// With StatusType set, the key is the enum name and the subtype, so Type Alarm with
        /// StatusType "x" gives "Alarm:x". Otherwise it falls back to the older combined StatusStr.
        /// </summary>
        public string Key => !string.IsNullOrEmpty(StatusType) ?
                                $"{Type}:{StatusType}" :
                                StatusStr;

        [Obsolete("Use the split part in Type and StatusType")]
        [JsonProperty("Status_str")]
        public string StatusStr { get; set; }

        [Obsolete("Use only for default value if translation is not found")]
        public string StatusText { get; set; }
    }

    [Serializable]
    public class UserInfo
    {
        [JsonProperty("username")]
        public string UserName { get; set; }

        [JsonProperty("customerid")]
        public int CustomerId { get; set; }

        /// <summary>
        /// The nested userinfo_json object fills MoreInfo. Unmapped keys there go to its own
        /// ExtraKeys, separate from the outer ExtraKeys.
        /// </summary>
        [JsonProperty("userinfo_json")]
        public MoreInfo Info { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JToken> ExtraKeys { get; set; }

        [Serializable]
        public struct MoreInfo
        {
            public string Email { get; set; }
            public string SMS { get; set; }
            public Right[] Rights { get; set; }

            [JsonExtensionData]
            public Dictionary<string, JToken> ExtraKeys { get; set; }
        }
    }
}
