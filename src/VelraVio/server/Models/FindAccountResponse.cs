/*
 * Reports the partner id and username found for an account. Both keys are always written, so a
 * partner id of 0 still appears as "partnerId": 0.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class FindAccountResponse : server_response
    {
        [JsonProperty("partnerId", DefaultValueHandling = DefaultValueHandling.Include)]
        public int PartnerId { get; }

        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Username { get; }

        public FindAccountResponse(int partnerId, string username, string type) : base(type)
        {
            PartnerId = partnerId;
            Username = username;
        }
    }
}
