/*
 * Defines the named entity shape shared by relying party and user descriptions, whose name and
 * icon are written to JSON even when null, plus the credential type and algorithm pair offered at
 * registration.
 */
using Newtonsoft.Json;

namespace CymeDor.FIDO.FIDO2
{
    public class PublicKeyCredentialEntity
    {
        [JsonProperty("name",DefaultValueHandling=DefaultValueHandling.Include)] 
        public string Name { get; set; }
        
        [JsonProperty("icon",DefaultValueHandling=DefaultValueHandling.Include)] 
        public string Icon { get; set; }

        public PublicKeyCredentialEntity() { }
    }
    
    public class PublicKeyCredentialParameters
    {
        [JsonProperty("type")] public string CredentialType { get; set; }
        [JsonProperty("alg"), JsonConverter(typeof(AlgorithmEnumConverter))] public string Algorithm { get; set; }
    }
}
