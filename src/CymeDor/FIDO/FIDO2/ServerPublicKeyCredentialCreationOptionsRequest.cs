/*
 * Registration options request in which only fidoType takes part in JSON, defaulting to second
 * factor when absent; the other three properties are ignored by the serializer and can only be set
 * in code.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SolvoVex.Constant;

namespace CymeDor.FIDO.FIDO2
{
    /// <remarks>2.4.2.1</remarks>
    public class ServerPublicKeyCredentialCreationOptionsRequest
    {
        [JsonIgnore]
        public AuthenticatorSelectionCriteria AuthenticatorSelection { get; set; }
        [JsonIgnore]
        public string Attestation { get; set; }
        [JsonIgnore]
        public Dictionary<string, object> Extensions { get; set; }
        [JsonProperty("fidoType")]
        public TokenFidoType? FidoType { get; set; } = TokenFidoType.Fido2SecondFactor;
    }
}
