/*
 * Response model describing a provisioned token: identity and display fields, an expiry, and
 * optional OATH and push sections. Members marked DefaultValueHandling.Ignore are left out of the
 * JSON when they hold their type default. A response therefore usually carries only the sections
 * that were filled in.
 */
using System;
using Newtonsoft.Json;

namespace CymeDor.Models.MobileApp
{
    public class TokenProvisionResponse
    {
        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("account")]
        public string Account { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Nullable, so an unset expiry serializes as null rather than as DateTime.MinValue.
        /// </summary>
        [JsonProperty("deviceExpiration")]
        public DateTime? DeviceExpiration { get; set; }

        [JsonProperty("exportable")]
        public bool Exportable { get; set; }

        [JsonProperty("oath", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public OathToken Oath { get; set; }

        [JsonProperty("push", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public PushToken Push { get; set; }
        
        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class PushToken
    {
        [JsonProperty("provisionToken")]
        public string ProvisionToken { get; set; }

        [JsonProperty("fidoCredentialId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FidoCredentialId { get; set; }
    }

    public class OathToken
    {
        [JsonProperty("secretKey")]
        public string SecretKey { get; set; }

        [JsonProperty("hotp", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public HotpToken Hotp { get; set; }

        [JsonProperty("totp", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public TotpToken Totp { get; set; }

        /// <summary>
        /// These defaults apply when the caller sets nothing: algorithm "sha1" and six digits, sent
        /// as "digitLength" even though the property is named OtpLength.
        /// </summary>
        [JsonProperty("algorithm")]
        public string Algorithm { get; set; } = "sha1";

        [JsonProperty("digitLength")]
        public int OtpLength { get; set; } = 6;
    }

    public class HotpToken
    {
        [JsonProperty("startingCounter")]
        public int StartingCounter { get; set; }

        /// <summary>
        /// With Ignore, false is the default and is dropped, so "offline" appears only when true.
        /// </summary>
        [JsonProperty("offline", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Offline { get; set; }
    }

    public class TotpToken
    {
        [JsonProperty("startTimeSecsT0")]
        public int StartTimeSecsT0 { get; set; }

        /// <summary>
        /// Defaults to 30 and has no Ignore setting, so it is always serialized, as is
        /// StartTimeSecsT0 even when zero.
        /// </summary>
        [JsonProperty("timeStep")]
        public short TimeStep { get; set; } = 30;
    }
}
