/*
 * Request to cancel a pending push message. The username is required and limited to 50 characters
 * by attributes, while authnUserReqId is checked in Validate instead.
 */
using Newtonsoft.Json;
using CymeDor.Constants;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CymeDor.Models.Push
{
    public class CancelPushMessageRequest : MfaServerRequest
    {

        [JsonProperty("username"), Required, StringLength(50)]
        public string Username { get; set; }

        [JsonProperty("authnUserReqId")]
        public string AuthnUserReqId { get; set; }

        [JsonProperty("partnerDomain")]
        public string PartnerDomain { get; set; }

        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Only null counts as missing, so an empty string passes. The error goes into the base
            // class list, and that same list is returned.
            if (AuthnUserReqId == null)
            {
                ValidationResultList.Add(new ValidationResult("authnUserReqId parameter is mandatory and is missing.", new[] { "AuthnUserReqId" }));
            }

            return ValidationResultList;
        }
    }
}
