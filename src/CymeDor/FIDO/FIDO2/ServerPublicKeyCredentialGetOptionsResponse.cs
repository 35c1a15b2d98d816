/*
 * Sign-in options sent to the client: a challenge, a timeout, an optional relying party id and
 * allowed credentials, a user verification requirement and extensions, on top of the shared server
 * response.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CymeDor.Constants.FIDO2;
using ElsaRix.JSON;

namespace CymeDor.FIDO.FIDO2
{
    public class ServerPublicKeyCredentialGetOptionsResponse : FidoV2ServerResponse
    {
        [JsonProperty("challenge"), JsonConverter(typeof(DataJsonConverter<ServerChallenge>))]
        public ServerChallenge Challenge { get; set; }
        [JsonProperty("timeout",DefaultValueHandling=DefaultValueHandling.Include)]
        public ulong Timeout { get; set; }
        /// <summary>
        /// A null rpId, allowCredentials or userVerification is omitted from the JSON, while
        /// timeout and extensions are always written.
        /// </summary>
        [JsonProperty("rpId",NullValueHandling = NullValueHandling.Ignore)]
        public string RelyingPartyId { get; set; }
        [JsonProperty("allowCredentials",NullValueHandling=NullValueHandling.Ignore)]
        public List<ServerPublicKeyCredentialDescriptor> AllowCredentials { get; set; }
        /// <summary>
        /// Defaults to the preferred requirement.
        /// </summary>
        [JsonProperty("userVerification",NullValueHandling=NullValueHandling.Ignore)]
        public string UserVerificationRequirement { get; set; } = Constants.FIDO2.UserVerificationRequirement.PREFERRED;
        [JsonProperty("extensions",DefaultValueHandling=DefaultValueHandling.Include)]
        public AuthenticationExtensionsClientInputs Extensions { get; set; }
    }
}
