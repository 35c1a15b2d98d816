/*
 * Carries a registration reply: the parsed client data under clientDataJson and the attestation
 * object, both of which the credential validity check requires to be non-null.
 */
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming

namespace CymeDor.FIDO.FIDO2
{
    public class ServerAuthenticatorAttestationResponse : ServerAuthenticatorResponse
    {
        [JsonProperty("clientDataJson")]
        public CollectedClientData ClientDataJSON { get; set; }
        [JsonProperty("attestationObject")]
        public AttestationObject AttestationObject { get; set; }
        
        public ServerAuthenticatorAttestationResponse() { }
    }
}
