using System;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>
    /// A row of [OidcRefreshToken]: a refresh token kept as its hash (times in UTC). A rotated token points back at
    /// the one it replaced; ChainStartedAt is the sign-in the whole chain goes back to.
    /// </summary>
    public class TableOidcRefreshToken
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string ClientId { get; set; }
        public string Subject { get; set; }
        public string Scope { get; set; }
        public string TokenHash { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? ChainStartedAt { get; set; }
        public DateTime? RotatedAt { get; set; }
        public int? RotatedFromId { get; set; }
        public DateTime? RevokedAt { get; set; }
    }
}
