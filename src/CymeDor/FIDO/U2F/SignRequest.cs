/*
 * Carries one U2F sign request to the client as JSON: a challenge and a key handle, each written
 * through DataJsonConverter, plus appId, sessionId, a name for the security key and its transport
 * names. Every member is written even when null.
 */
using Newtonsoft.Json;
using FIDO.Common;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;
using System.Collections.Generic;

namespace CymeDor.FIDO.U2F
{
    public class SignRequest : JsonObject<SignRequest>
    {
        [JsonConverter(typeof(DataJsonConverter<Challenge>))]
        [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Include)]
        public Challenge Challenge { get; set; }
        [JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        [JsonProperty("keyHandle", DefaultValueHandling = DefaultValueHandling.Include)]
        public Base64UrlData KeyHandle { get; set; }
        [JsonProperty("appId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string AppId { get; set; }
        [JsonProperty("sessionId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SessionId { get; set; }
        [JsonProperty("securityKeyName", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SecurityKeyName { get; set; }
        [JsonProperty("transports", DefaultValueHandling = DefaultValueHandling.Include)]
        public List<string> TransportList { get; set; }
        /// <summary>
        /// Defaults to U2F_V2, so a request built without setting Version still serialises a
        /// version string.
        /// </summary>
        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Version { get; set; } = "U2F_V2";
    }
}
