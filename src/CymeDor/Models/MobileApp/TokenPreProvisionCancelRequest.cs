/*
 * JSON model holding a token id, accepted as "tuid" or "tokenId", and an optional challenge left
 * out of the output when null.
 */
using Newtonsoft.Json;
using ElsaRix.JSON.Type;

namespace CymeDor.Models.MobileApp
{
    public class TokenPreProvisionCancelRequest
    {
        private string tokenId;

        [JsonProperty("tuid")]
        public string TokenId 
        {
            get => tokenId;
            set => tokenId = value;
        }

        /// <summary>
        /// Write-only, so this name is never serialized back out.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenIdAlias 
        {
            set => tokenId = value;
        }

        [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Base64UrlData Challenge { get; set; }
    }
}
