using System;
using SyleLioClassLib.Database;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>Reads and writes the refresh tokens of the OIDC provider ([OidcRefreshToken]).</summary>
    public class InterfaceOidcRefreshToken : InterfaceBase
    {
        /// <summary>Stores a refresh token stamped with its creation time (UTC); on success its new id is set on the object.</summary>
        public bool AddRefreshToken(Connection conn, TableOidcRefreshToken token)
        {
            return Try(() =>
            {
                // the creation time, then the row
                token.CreatedAt = DateTime.UtcNow;
                token.Id = RowMapper.InsertRow(conn, "OidcRefreshToken", token);
                return true;
            });
        }

        /// <summary>The refresh token stored under this hash, or null.</summary>
        public TableOidcRefreshToken GetRefreshTokenByHash(Connection conn, string tokenHash)
        {
            return Try(() =>
            {
                return RowMapper.First<TableOidcRefreshToken>(conn.Select("SELECT * FROM [OidcRefreshToken] WHERE [TokenHash]=@p0", tokenHash));
            });
        }

        /// <summary>
        /// Marks the token rotated (replaced) now; false when it was rotated or revoked already: only one update can
        /// find it live.
        /// </summary>
        public bool RotateRefreshToken(Connection conn, TableOidcRefreshToken token)
        {
            return Try(() =>
            {
                DateTime now = DateTime.UtcNow;
                int rows = conn.Execute("UPDATE [OidcRefreshToken] SET [RotatedAt]=@p0 WHERE [Id]=@p1 AND [RotatedAt] IS NULL AND [RevokedAt] IS NULL", now, token.Id);
                if (rows == 1)
                {
                    token.RotatedAt = now;
                }
                return rows == 1;
            });
        }

        /// <summary>Revokes every refresh token of the subject in the tenant that is not revoked yet; how many.</summary>
        public int RevokeAllForSubject(Connection conn, int partnerId, string subject)
        {
            return Try(() =>
            {
                return conn.Execute("UPDATE [OidcRefreshToken] SET [RevokedAt]=@p0 WHERE [PartnerId]=@p1 AND [Subject]=@p2 AND [RevokedAt] IS NULL",
                    DateTime.UtcNow, partnerId, subject);
            });
        }
    }
}
