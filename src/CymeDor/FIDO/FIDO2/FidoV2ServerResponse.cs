using Newtonsoft.Json;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>Status and error message that every FIDO2 server response carries.</summary>
    public class FidoV2ServerResponse
    {
        [JsonProperty("status", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Status { get; set; }

        [JsonProperty("errorMessage", DefaultValueHandling = DefaultValueHandling.Include)]
        public string ErrorMessage { get; set; }
    }

    /// <summary>Answer of assertion/result: the session data and, when made, the offline credential.</summary>
    public class AuthenticationServerResponse : FidoV2ServerResponse
    {
        [JsonProperty("responseData", NullValueHandling = NullValueHandling.Ignore)]
        public object ResponseData { get; set; }

        [JsonProperty("offlineCredential", NullValueHandling = NullValueHandling.Ignore)]
        public OfflineCredential OfflineCredential { get; set; }
    }
}
