/*
 * JSON model of a pre-provisioning request. It holds the token id under either of two names, two
 * FIDO availability flags, optional credentials or a provisioning code, and the same PushDevice
 * shape that TokenProvisionRequest uses. It has no validation logic of its own beyond the username
 * length limit.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using ElsaRix.JSON.Type;
using CymeDor.Services;

namespace CymeDor.Models.MobileApp
{
    public class TokenPreProvisionRequest
    {
        private string tokenId;

        [JsonProperty("tuid")]
        public string TokenId
        {
            get => tokenId;
            set => tokenId = value;
        }

        /// <summary>
        /// Write-only alias that fills the same backing field as TokenId, so only "tuid" is ever
        /// written out.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenIdAlias
        {
            set => tokenId = value;
        }

        [JsonProperty("fidoAvailable")]
        public bool FidoAvailable { get; set; }

        [JsonProperty("fidoUserVerifyingPlatformAuthenticatorAvailable")]
        public bool FidoUserVerifyingPlatformAuthenticatorAvailable { get; set; }

        [JsonProperty("username")]
        [StringLength(50)]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("pcode")]
        public string ProvisioningCode { get; set; }

        [JsonProperty("pushDevice")]
        public PushDevice PushDevice { get; set; }
    }
}
