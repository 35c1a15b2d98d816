using System;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>
    /// A row of [OidcAuthorizationCode]: a code the callback issued, kept as its hash, with what the authorize
    /// request and the sign-in left for the token endpoint (times in UTC). A consumed code is never redeemed again.
    /// </summary>
    public class TableOidcAuthorizationCode
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string CodeHash { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public string Scope { get; set; }
        public string State { get; set; }
        public string Nonce { get; set; }
        public string CodeChallenge { get; set; }
        public string CodeChallengeMethod { get; set; }
        public string Subject { get; set; }
        public DateTime AuthTime { get; set; }
        public string Acr { get; set; }
        public string Amr { get; set; }
        public string SessionId { get; set; }
        public string RequestedClaims { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? ConsumedAt { get; set; }
        /// <summary>The jti of the access token issued for the code (revoked if the code is presented again).</summary>
        public string AccessTokenJti { get; set; }
    }
}
