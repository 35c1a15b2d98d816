using System;
using SyleLioClassLib.Database;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>The deny-list of access tokens by jti ([OidcRevokedAccessTokens]), kept until the token would expire.</summary>
    public class InterfaceOidcRevokedAccessToken : InterfaceBase
    {
        /// <summary>True when the jti is on the deny-list (false, with the last error set, when the list can't be read).</summary>
        public bool IsAccessTokenRevoked(Connection conn, string jti)
        {
            return Try(() =>
            {
                return Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [OidcRevokedAccessTokens] WHERE [Jti]=@p0", jti)) > 0;
            });
        }

        /// <summary>Puts an access token's jti on the deny-list until it expires (a jti listed already stays as it is).</summary>
        public bool RevokeAccessToken(Connection conn, int partnerId, string clientId, string subject, string jti, DateTime expiresAt, string reason)
        {
            return Try(() =>
            {
                // the tokens whose time is over need no entry any more
                conn.Execute("DELETE FROM [OidcRevokedAccessTokens] WHERE [ExpiresAt]<@p0", DateTime.UtcNow);
                conn.Execute("INSERT IGNORE INTO [OidcRevokedAccessTokens] ([PartnerId],[ClientId],[Subject],[Jti],[ExpiresAt],[Reason],[RevokedAt]) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                    partnerId, clientId, subject, jti, expiresAt, reason, DateTime.UtcNow);
                return true;
            });
        }
    }
}
