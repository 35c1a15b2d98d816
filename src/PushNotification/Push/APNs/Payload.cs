/*
 * Shapes an APNs payload for Newtonsoft. Payload is a plain string-keyed dictionary, so an Aps
 * object and any app keys go in as entries. Aps and Alert write their properties under the
 * hyphenated APNs key names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PushNotification.Push.APNs
{
    /// <summary>An APNs payload: "aps" and the app's own keys.</summary>
    public class Payload : Dictionary<string, object>
    {
    }

    public class Aps
    {
        [JsonProperty("alert", NullValueHandling = NullValueHandling.Ignore)]
        public Alert Alert { get; set; }

        /// <summary>
        /// Badge and ContentAvailable are ints with no null handling, so they are written even when
        /// they are 0. The strings and Alert are left out while they are null.
        /// </summary>
        [JsonProperty("badge")]
        public int Badge { get; set; }

        [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)]
        public string Sound { get; set; }

        [JsonProperty("category", NullValueHandling = NullValueHandling.Ignore)]
        public string Category { get; set; }

        [JsonProperty("thread-id", NullValueHandling = NullValueHandling.Ignore)]
        public string ThreadId { get; set; }

        [JsonProperty("content-available")]
        public int ContentAvailable { get; set; }
    }

    public class Alert
    {
        [JsonProperty("title-loc-key", NullValueHandling = NullValueHandling.Ignore)]
        public string TitleLocalizedKey { get; set; }

        [JsonProperty("loc-key", NullValueHandling = NullValueHandling.Ignore)]
        public string LocalizedKey { get; set; }

        [JsonProperty("loc-args", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> LocalizedArgList { get; set; }
    }
}
