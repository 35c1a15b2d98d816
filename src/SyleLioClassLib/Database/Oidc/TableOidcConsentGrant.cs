using System;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>
    /// A row of [OidcConsentGrant]: the scopes (space separated) a user let a client have. A grant is active while
    /// it is neither revoked nor expired (times in UTC).
    /// </summary>
    public class TableOidcConsentGrant
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string ClientId { get; set; }
        public string Subject { get; set; }
        public string GrantedScopes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? RevokedAt { get; set; }
    }
}
