/*
 * Returns the server's time as a single long value under "systemTime". Its unit is whatever the
 * caller passes in.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class GetSystemTimeResponse : server_response
    {
        [JsonProperty("systemTime", DefaultValueHandling = DefaultValueHandling.Include)]
        public long SystemTime { get; }

        public GetSystemTimeResponse(long systemTime, string type) : base(type)
        {
            SystemTime = systemTime;
        }
    }
}
