/*
 * Extends the shared entity with the relying party identifier, serialized as id.
 */
using Newtonsoft.Json;

namespace CymeDor.FIDO.FIDO2
{
    public class PublicKeyCredentialRpEntity: PublicKeyCredentialEntity
    {
        [JsonProperty("id")] 
        public string Id { get; set; }
    }
}
