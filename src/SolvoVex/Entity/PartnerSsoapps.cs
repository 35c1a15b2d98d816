/*
 * Holds a tenant's own settings for an SSO app: name, subject type and source, SP login and logout
 * URLs, attribute pairs, issuers, image, audience, ACS URL, relay state, assertion span, allowed
 * initiation and app type.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerSsoapps
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        /// <summary>
        /// SsoAppId and StockAppId are plain ints; Ssoapps holds matching fields with Default in
        /// their names.
        /// </summary>
        public int SsoAppId { get; set; }
        public string SsoAppName { get; set; }
        public short? SsoSubjectType { get; set; }
        public short? SsoSubjectSource { get; set; }
        public string SsoSpLoginUrl { get; set; }
        public string SsoSpLogoutUrl { get; set; }
        public string SsoAttributeListValuePairs { get; set; }
        public string SsoIdPIssuer { get; set; }
        public string SsoSpIssuer { get; set; }
        public string SsoAppImageUrl { get; set; }
        public string SsoAudienceUri { get; set; }
        public string SsoAssertionConsumerServiceUrl { get; set; }
        public string SsoRelayState { get; set; }
        /// <summary>
        /// A time span kept as a string, so it must be parsed before use.
        /// </summary>
        public string SsoAssertionTimeSpanHhMmSs { get; set; }
        public int? StockAppId { get; set; }
        public short? SsoAllowableInitiation { get; set; }
        public short? SsoAppType { get; set; }
    }
}
