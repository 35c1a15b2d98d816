/*
 * Push message request model with a required username and request id, optional delivery details,
 * and two text fields that fall back to defaults. Validate overrides the base method to add one
 * rule to the inherited ValidationResultList.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CymeDor.Services;

namespace CymeDor.Models.Push
{
    public class SendPushMessageRequest : MfaServerRequest
    {
        [JsonProperty("username")]
        [Required]
        [StringLength(50)]
        public string Username { get; set; }

        [JsonProperty("authnUserReqId")]
        [Required]
        public string AuthnUserReqId { get; set; }

        [JsonProperty("deliveryMethod")]
        public string DeliveryMethod { get; set; }

        [JsonProperty("appName")]
        public string AppName { get; set; }

        private string _authnAccount;

        [JsonProperty("authnAccount")]
        public string AuthnAccount
        {
            // A null, empty or whitespace value is replaced with "account" and stored, so later
            // reads and serialization see the default; for example, "  " becomes "account".
            get
            {
                if (string.IsNullOrWhiteSpace(_authnAccount))
                {
                    _authnAccount = "account";
                }
                return _authnAccount;
            }
            set { _authnAccount = value; }
        }

        private string _authnReason;
        [JsonProperty("authnReason")]
        public string AuthnReason
        {
            get
            {
                // Same fallback as AuthnAccount, using "Login".
                if (string.IsNullOrWhiteSpace(_authnReason))
                {
                    _authnReason = "Login";
                }
                return _authnReason;
            }
            set { _authnReason = value; }
        }

        [JsonProperty("printedSerialNumber")]
        public string PrintedSerialNumber { get; set; }

        [JsonProperty("alternateAddress")]
        public string AlternateAddress { get; set; }

        [JsonProperty("voiceCallSendMessage")]
        public string VoiceCallSendMessage { get; set; }

        [JsonProperty("partnerDomain")]
        public string PartnerDomain { get; set; }

        /// <summary>
        /// Only a null appName is reported, so an empty string passes here; the Required and
        /// StringLength attributes are not checked in this method.
        /// </summary>
        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (AppName == null)
            {
                ValidationResultList.Add(new ValidationResult("appName parameter is mandatory and is missing.", new[] { nameof(AppName) }));
            }

            return ValidationResultList;
        }
    }
}
