/*
 * Request context whose fields are serialized by Json.NET, with null strings and arrays left out
 * of the output.
 */
using Newtonsoft.Json;
using ElsaRix.JSON;

namespace CymeDor.FIDO.UAF
{
    public class UafRequestContext : JsonObject<UafRequestContext>
    {
        [JsonProperty("sessionToken", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string SessionToken { get; set; }

        [JsonProperty("operation", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Operation { get; set; }

        [JsonProperty("transaction", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Transaction { get; set; }

        [JsonProperty("deregisterAAID", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string[] DeregisterAAID { get; set; }
        /// <summary>
        /// Because false is the bool default, Ignore drops it, so deregisterAll appears only when
        /// true and reads back as false when missing.
        /// </summary>
        [JsonProperty("deregisterAll", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool DeregisterAll { get; set; }
        [JsonProperty("authenticators", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DeregisterAuthenticator[] Authenticators { get; set; }
    }
}
