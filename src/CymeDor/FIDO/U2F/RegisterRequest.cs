/*
 * Carries the U2F registration request sent to the client as JSON: protocol version, a challenge
 * written through DataJsonConverter, appId and sessionId. DefaultValueHandling.Include keeps every
 * member in the output even when it is null.
 */
using Newtonsoft.Json;
using FIDO.Common;
using ElsaRix.JSON;


namespace CymeDor.FIDO.U2F
{
    public class RegisterRequest : JsonObject<RegisterRequest>
    {
        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Version { get; set; }
        [JsonConverter(typeof(DataJsonConverter<Challenge>))]
        [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Include)]
        public Challenge Challenge { get; set; }
        [JsonProperty("appId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string AppId { get; set; }
        [JsonProperty("sessionId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SessionId { get; set; }
    }
}
