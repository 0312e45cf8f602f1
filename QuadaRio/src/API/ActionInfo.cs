/*
 * Holds one action as read by Newtonsoft.Json, mapping the JSON keys ID, Address, TriggerList and
 * ReceiverList onto differently named properties.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace QuadaRio.API
{
    public class ActionInfo
    {
        [JsonProperty("ID")]
        public int ActionID { get; set; }

        [JsonProperty("Address")]
        public string AddressID { get; set; }
        public int SiteID { get; set; }

        public string Owner { get; set; }

        [JsonProperty("TriggerList")]
        public List<string> Triggers { get; set; }

        [JsonProperty("ReceiverList")]
        public List<int> ReceiverIDs { get; set; }
    }
}
