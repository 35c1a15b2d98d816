/*
 * Username is JsonRequired, so Newtonsoft fails deserialization if it is missing or null; the
 * other fields are optional.
 */
using Newtonsoft.Json;

namespace CymeDor.Models.Otp
{
    public class SendOtpRequest
    {
        [JsonProperty("username")]
        [JsonRequired]
        public string Username { get; set; }

        [JsonProperty("deviceSerialNumber")]
        public string DeviceSerialNumber { get; set; }

        [JsonProperty("alternateAddress")]
        public string AlternateAddress { get; set; }
    }
}
