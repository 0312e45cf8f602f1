/*
 * Describes one address record as read from JSON through Newtonsoft.Json, with nested types for
 * its commands, stats, extra info, logs and raw stat series. Several properties take a different
 * JSON key through JsonProperty. Any key that matches no property is kept in UnknownKeys rather
 * than lost.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuadaRio.API
{
    [Serializable]
    public class AddressInfo
    {
        [JsonProperty("Address")]
        public string ID { get; set; }

        public string ZoneID { get; set; }

        public int CustomerID { get; set; }

        public string OwnerSourceID { get; set; }

        public int DrawingID { get; set; }

        public string Name { get; set; }

        public string System { get; set; }

        public string SystemName { get; set; }

        public string SignalType { get; set; }

        public int TxCounter { get; set; }

        public int Acknowledged { get; set; }

        public string LastTimestamp { get; set; }

        public StatusItem[] StatusList { get; set; }

        public CommandItem[] CommandList { get; set; }

        public StatItem[] AvailableStatsList { get; set; }

        public ExtraInfoItem[] ExtraInfo { get; set; }

        public Dictionary<string, object> ConfigInfo { get; set; }

        public Dictionary<string, object> ConfigSent { get; set; }

        public Dictionary<string, string> UserInfo { get; set; }

        public LogList Logs { get; set; }

        public LogList AdrLogs { get; set; }

        /// <summary>
        /// Filled from the JSON key Stats, which holds a name and a list of series.
        /// </summary>
        [JsonProperty("Stats")]
        public StatList RawStats { get; set; }

        /// <summary>
        /// Newtonsoft.Json puts every unmatched JSON key here and writes those keys back out when
        /// the object is serialized.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JToken> UnknownKeys { get; set; }

        public struct CommandItem
        {
            public string Command { get; set; }

            [Obsolete("Use only for default value if translation is not found")]
            public string CommandText { get; set; }
        }

        public struct StatItem
        {
            public string StatInfo { get; set; }

            [Obsolete("Use only for default value if translation is not found")]
            public string StatInfoText { get; set; }
        }

        /// <summary>
        /// ExtraRawKey fills RawKey and ExtraValue fills Value, while ExtraKey still fills the
        /// obsolete Key.
        /// </summary>
        public class ExtraInfoItem
        {
            [JsonProperty("ExtraRawKey")]
            public string RawKey { get; set; }

            [JsonProperty("ExtraValue")]
            public string Value { get; set; }

            [Obsolete("Use RawKey and translate it")]
            [JsonProperty("ExtraKey")]
            public string Key { get; set; }
        }

        /// <summary>
        /// The JSON key logs fills Logs; as a struct, a missing Logs or AdrLogs stays a default
        /// value with a null list and a count of zero.
        /// </summary>
        public struct LogList
        {
            public int ReturnedLogCount { get; set; }

            [JsonProperty("logs")]
            public List<LogEntry> Logs { get; set; }
        }

        public struct StatList
        {
            public string Name { get; set; }

            public List<RawStatData> Series { get; set; }
        }
    }
}
