/*
 * User entity that adds a user id, serialized through its own converter, and a display name to the
 * inherited name and icon.
 */
using Newtonsoft.Json;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    public class ServerPublicKeyCredentialUserEntity : PublicKeyCredentialEntity
    {
        public ServerPublicKeyCredentialUserEntity() { }
        
        [JsonProperty("id"), JsonConverter(typeof(DataJsonConverter<UserId>))] 
        public UserId Id { get; set; }
        
        [JsonProperty("displayName")] 
        public string DisplayName { get; set; }
    }
}
