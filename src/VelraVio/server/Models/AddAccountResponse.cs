/*
 * Carries the device id returned after an account is added. It is serialized under "deviceId",
 * next to the type from the base response.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class AddAccountResponse : server_response
    {
        [JsonProperty("deviceId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string DeviceId { get; }

        public AddAccountResponse(string deviceId, string type) : base(type)
        {
            DeviceId = deviceId;
        }
    }
}
