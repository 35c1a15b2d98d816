/*
 * Registration options sent to the client, describing the relying party, the user, the challenge,
 * and what kinds of key and authenticator are acceptable, on top of the shared server response.
 * Every property uses DefaultValueHandling.Include, so nulls and a zero timeout are still written
 * rather than dropped.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CymeDor.Constants.FIDO2;
using ElsaRix.JSON;

namespace CymeDor.FIDO.FIDO2
{
    public class ServerPublicKeyCredentialCreationOptionsResponse : FidoV2ServerResponse
    {
        [JsonProperty("rp",DefaultValueHandling=DefaultValueHandling.Include)]
        public PublicKeyCredentialRpEntity RelyingParty { get; set; }
        [JsonProperty("user",DefaultValueHandling=DefaultValueHandling.Include)]
        public ServerPublicKeyCredentialUserEntity User { get; set; }
        [JsonProperty("challenge",DefaultValueHandling=DefaultValueHandling.Include), JsonConverter(typeof(DataJsonConverter<ServerChallenge>))]
        public ServerChallenge Challenge { get; set; }
        [JsonProperty("pubKeyCredParams",DefaultValueHandling=DefaultValueHandling.Include)]
        public List<PublicKeyCredentialParameters> PublicKeyCredentialParameters { get; set; }
        /// <summary>
        /// The timeout is unsigned, and a value of zero is still emitted.
        /// </summary>
        [JsonProperty("timeout",DefaultValueHandling=DefaultValueHandling.Include)]
        public ulong Timeout { get; set; }
        /// <summary>
        /// An empty or null exclude list is still written, as [] or null.
        /// </summary>
        [JsonProperty("excludeCredentials",DefaultValueHandling=DefaultValueHandling.Include)]
        public List<ServerPublicKeyCredentialDescriptor> ExcludeCredentials { get; set; }
        [JsonProperty("authenticatorSelection",DefaultValueHandling=DefaultValueHandling.Include)]
        public AuthenticatorSelectionCriteria AuthenticatorSelection { get; set; }
        /// <summary>
        /// Attestation defaults to the NONE preference unless the caller sets another.
        /// </summary>
        [JsonProperty("attestation",DefaultValueHandling=DefaultValueHandling.Include)]
        public string Attestation { get; set; } = AttestationConveyancePreference.NONE;
        [JsonProperty("extensions",DefaultValueHandling=DefaultValueHandling.Include)]
        public AuthenticationExtensionsClientInputs Extensions { get; set; }
    }
}
