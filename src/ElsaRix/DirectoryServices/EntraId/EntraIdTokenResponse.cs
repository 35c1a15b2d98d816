using Newtonsoft.Json;
using ElsaRix.JSON;

namespace ElsaRix.DirectoryServices.EntraId
{
    /// <summary>
    /// Raw token payload returned by Entra ID. Error and ErrorDescription are set
    /// when the identity provider returned an error.
    /// </summary>
    internal class EntraIdTokenResponse : JsonObject<EntraIdTokenResponse>
    {
        /// <summary>
        /// When Error is set, the token fields are usually absent and stay null.
        /// </summary>
        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        /// <summary>
        /// expires_in is in seconds, and a missing value deserializes as 0.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("id_token")]
        public string IdToken { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
    }
}
