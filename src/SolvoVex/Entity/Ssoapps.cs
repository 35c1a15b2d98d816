/*
 * Holds an SSO app record: a name, an IdP issuer, an optional tenant, and default values for
 * subject, SP URLs and issuer, attributes, audience, ACS URL, relay state, initiation and
 * assertion span that PartnerSsoapps fields match without Default.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class Ssoapps
    {
        public int Id { get; set; }
        public string SsoAppName { get; set; }
        public string SsoIdPIssuer { get; set; }
        /// <summary>
        /// Nullable here, while PartnerSsoapps requires a PartnerId.
        /// </summary>
        public int? PartnerId { get; set; }
        public short? SsoDefaultSubjectType { get; set; }
        public short? SsoDefaultSubjectSource { get; set; }
        public string SsoDefaultSpLoginUrl { get; set; }
        public string SsoDefaultSpLogoutUrl { get; set; }
        public string SsoDefaultAttributeListValuePairs { get; set; }
        public string SsoDefaultSpIssuer { get; set; }
        public string SsoAppImageUrl { get; set; }
        public int? StockAppId { get; set; }
        public string SsoDefaultAudienceUri { get; set; }
        public string SsoDefaultAssertionConsumerServiceUrl { get; set; }
        public string SsoDefaultRelayState { get; set; }
        public short? SsoDefaultAllowableInitiation { get; set; }
        public string SsoDefaultAssertionTimeSpanHhMmSs { get; set; }
        public short? SsoAppType { get; set; }
    }
}
