using Newtonsoft.Json;
using ElsaRix.JSON;
using PushNotification.FIDO;

namespace CymeDor.Models
{
    /// <summary>
    /// The push request a mobile app receives: who asks to sign in where, and for FIDO pushes the
    /// U2F or UAF request to answer; status updates tell the app a pending request has ended.
    /// </summary>
    public class MfaPushRequest : JsonObject<MfaPushRequest>
    {
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("appName", NullValueHandling = NullValueHandling.Ignore)]
        public string AppName { get; set; }

        [JsonProperty("authnAccount", NullValueHandling = NullValueHandling.Ignore)]
        public string AuthnAccount { get; set; }

        [JsonProperty("authnReason", NullValueHandling = NullValueHandling.Ignore)]
        public string AuthnReason { get; set; }

        [JsonProperty("appReqId", NullValueHandling = NullValueHandling.Ignore)]
        public string AppReqId { get; set; }

        [JsonProperty("statusUpdate", NullValueHandling = NullValueHandling.Ignore)]
        public string StatusUpdate { get; set; }

        [JsonProperty("updatedByDevice", NullValueHandling = NullValueHandling.Ignore)]
        public string UpdatedByDevice { get; set; }

        [JsonProperty("fidoRequest", NullValueHandling = NullValueHandling.Ignore)]
        public IFidoRequest FidoRequest { get; set; }
    }
}
