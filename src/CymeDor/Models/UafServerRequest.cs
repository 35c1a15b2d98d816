/*
 * Body of a UAF server call: operation name, context and a UAF response string. Each starts as
 * null and is omitted from the JSON while null.
 */
using Newtonsoft.Json;
using ElsaRix.JSON;

namespace CymeDor.Models
{
    public class UafServerRequest : JsonObject<UafServerRequest>
    {
        [JsonProperty("op", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Operation { get; set; } = null;

        [JsonProperty("context", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Context { get; set; } = null;

        [JsonProperty("uafResponse", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string UafResponse { get; set; } = null;
    }
}
