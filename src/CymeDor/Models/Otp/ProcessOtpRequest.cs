/*
 * Plain JSON model with no validation attributes: an absent partnerId or partnerUserId
 * deserializes as 0, and an absent flag as false.
 */
using Newtonsoft.Json;

namespace CymeDor.Models.Otp
{
    public class ProcessOtpRequest
    {
        [JsonProperty("partnerId")]
        public int PartnerId { get; set; }

        [JsonProperty("partnerUserId")]
        public int ParnterUserId { get; set; }

        [JsonProperty("deviceSerialNumber")]
        public string DeviceSerialNumber { get; set; }

        [JsonProperty("otp")]
        public string Otp { get; set; }

        [JsonProperty("validateInActivate")]
        public bool ValidateInActivate { get; set; }
    }
}
