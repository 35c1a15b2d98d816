/*
 * Request model carrying a username, a PSN and two OTP values. DataAnnotations reject any of these
 * when missing or blank, and reject usernames over 50 characters; partnerDomain is optional.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace CymeDor.Models.Otp
{
    public class ActivateOtpRequest 
    {
        [JsonProperty("username")]
        [Required]
        [StringLength(50)]
        public string Username { get; set; }

        [JsonProperty("psn")]
        [Required]
        public string PSN { get; set; }

        [JsonProperty("otp1")]
        [Required]
        public string Otp1 { get; set; }

        [JsonProperty("otp2")]
        [Required]
        public string Otp2 { get; set; }

        [JsonProperty("partnerDomain")]
        public string PartnerDomain { get; set; }
    }
}
