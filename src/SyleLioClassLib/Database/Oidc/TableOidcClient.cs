using System;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>
    /// A row of [OidcClient]: a tenant's OpenID Connect relying party. A client with a secret hash
    /// is confidential, one without is public. Lists (redirect and logout URIs, the IP allow-list)
    /// are stored one entry a line; scopes and grant types space separated.
    /// </summary>
    public class TableOidcClient
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public string ClientSecretHash { get; set; }
        public string ClientSecretSalt { get; set; }
        public string RedirectUris { get; set; }
        public string PostLogoutRedirectUris { get; set; }
        public string AllowedGrantTypes { get; set; }
        public string AllowedScopes { get; set; }
        public bool RequirePkce { get; set; }
        public bool RequireConsent { get; set; }
        public bool Enabled { get; set; }
        public bool FapiMode { get; set; }
        public bool OverrideRequestAcr { get; set; }
        public string AcrSingleFactor { get; set; }
        public string AcrMultiFactor { get; set; }
        public int? AccessTokenLifetimeSecs { get; set; }
        public int? IdTokenLifetimeSecs { get; set; }
        public int? RefreshTokenLifetimeSecs { get; set; }
        public int? AbsoluteSessionLifetimeSecs { get; set; }
        public string IpWhitelist { get; set; }
        public string BackchannelLogoutUri { get; set; }
        public string FrontchannelLogoutUri { get; set; }
        public string RequestObjectJwksUri { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
