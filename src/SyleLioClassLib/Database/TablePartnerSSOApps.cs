using System;

namespace SyleLioClassLib.Database
{
    /// <summary>
    /// A row of [PartnerSSOApps]: a tenant's SAML2 service provider. [SSO App Id] names the app
    /// within the tenant (the portal's grids, 009's launcher and app list look it up by it); it
    /// holds the row's own [Id], and [Stock App Id] is -1 for an app the tenant defined itself.
    /// </summary>
    public class TablePartnerSSOApps
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int SSOAppId { get; set; }
        public string SSOAppName { get; set; }
        public short SSOSubjectType { get; set; }
        public short? SSOSubjectSource { get; set; }
        public string SSOSPLoginURL { get; set; }
        public string SSOSPLogoutURL { get; set; }
        public string SSOAttributeListValuePairs { get; set; }
        public string SSOIdPIssuer { get; set; }
        public string SSOSPIssuer { get; set; }
        public string SSOAppImageURL { get; set; }
        public string SSOAudienceURI { get; set; }
        public string SSOAssertionConsumerServiceURL { get; set; }
        public string SSORelayState { get; set; }
        public string SSOAssertionTimeSpanHHMMSS { get; set; }
        public int StockAppId { get; set; }
        public short? SSOAllowableInitiation { get; set; }
        public short SSOAppType { get; set; }
        public string SSOSPLogoutBinding { get; set; }
        public bool? SSOSignLogoutResponses { get; set; }
        public bool? SSORequireSignedLogoutRequests { get; set; }
    }
}
