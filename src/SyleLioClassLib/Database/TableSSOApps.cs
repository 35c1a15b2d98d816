/*
 * Plain settable properties for one row of the super admin's SAML2 app template library; the type
 * has no data access of its own.
 */
using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [SSOApps]: a SAML2 app template of the super admin's library.</summary>
    public class TableSSOApps
    {
        public int Id { get; set; }
        public string SSOAppName { get; set; }
        public string SSOIdPIssuer { get; set; }
        public int? PartnerId { get; set; }
        /// <summary>
        /// Each SSODefault column matches the TablePartnerSSOApps column of the same name without
        /// Default.
        /// </summary>
        public short SSODefaultSubjectType { get; set; }
        public short SSODefaultSubjectSource { get; set; }
        public string SSODefaultSPLoginURL { get; set; }
        public string SSODefaultSPLogoutURL { get; set; }
        public string SSODefaultAttributeListValuePairs { get; set; }
        public string SSODefaultSPIssuer { get; set; }
        public string SSOAppImageURL { get; set; }
        public int StockAppId { get; set; }
        public string SSODefaultAudienceURI { get; set; }
        public string SSODefaultAssertionConsumerServiceURL { get; set; }
        public string SSODefaultRelayState { get; set; }
        /// <summary>
        /// This is an int here, while TablePartnerSSOApps keeps SSOAllowableInitiation as short?
        /// and SSOAppType as short, so copying a value across needs a cast.
        /// </summary>
        public int SSODefaultAllowableInitiation { get; set; }
        public string SSODefaultAssertionTimeSpanHHMMSS { get; set; }
        public int SSOAppType { get; set; }
    }
}
