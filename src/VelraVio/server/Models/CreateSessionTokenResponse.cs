/*
 * Wraps a session token for a JSON reply. The "sessionToken" key is written even when the token is
 * null.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class CreateSessionTokenResponse : server_response
    {
        [JsonProperty("sessionToken", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SessionToken { get; }

        public CreateSessionTokenResponse(string sessionToken, string type) : base(type)
        {
            SessionToken = sessionToken;
        }
    }
}
