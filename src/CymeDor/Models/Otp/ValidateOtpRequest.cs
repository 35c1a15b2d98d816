/*
 * OTP validation request whose username and otp are required and length-limited by
 * DataAnnotations.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace CymeDor.Models.Otp
{
    public class ValidateOtpRequest 
    {
        [JsonProperty("username")]
        [Required(ErrorMessage = "The username is required.")]
        [StringLength(50, MinimumLength = 1, ErrorMessage = "The {0} length must be between {2} and {1} characters long.")]
        public string Username { get; set; }

        [JsonProperty("psn")]
        public string Psn { get; set; }
      
        [JsonProperty("otp")]
        [Required(ErrorMessage = "The otp code is required.")]
        [StringLength(10, MinimumLength = 1, ErrorMessage = "The {0} length must be between {2} and {1} characters long.")]
        public string Otp { get; set; }

        [JsonProperty("validateInActivate")]
        public bool validateForActivation { get; set; }
    }
}
