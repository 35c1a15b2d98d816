using System;
using System.Collections.Generic;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>An OIDC client's registration metadata (RFC 7591 names) as the portal imports it.</summary>
    public class OidcClientMetadata
    {
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public IList<string> RedirectUris { get; set; } = new List<string>();
        public IList<string> PostLogoutRedirectUris { get; set; } = new List<string>();
        public IList<string> Scopes { get; set; } = new List<string>();
        public IList<string> GrantTypes { get; set; } = new List<string>();

        /// <summary>A client that authenticates with no secret (token_endpoint_auth_method "none").</summary>
        public bool IsPublicClient { get; set; }
    }
}
