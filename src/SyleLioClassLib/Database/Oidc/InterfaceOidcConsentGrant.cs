using System;
using SyleLioClassLib.Database;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>Reads and writes the users' consents to OIDC clients ([OidcConsentGrant]).</summary>
    public class InterfaceOidcConsentGrant : InterfaceBase
    {
        /// <summary>The newest grant of the subject to the client that is neither revoked nor expired, or null.</summary>
        public TableOidcConsentGrant GetActiveGrant(Connection conn, int partnerId, string clientId, string subject)
        {
            return Try(() =>
            {
                return RowMapper.First<TableOidcConsentGrant>(conn.Select(
                    "SELECT * FROM [OidcConsentGrant] WHERE [PartnerId]=@p0 AND [ClientId]=@p1 AND [Subject]=@p2 AND [RevokedAt] IS NULL " +
                    "AND ([ExpiresAt] IS NULL OR [ExpiresAt]>@p3) ORDER BY [Id] DESC LIMIT 1", partnerId, clientId, subject, DateTime.UtcNow));
            });
        }

        /// <summary>Stores a grant stamped with its creation time (UTC); on success its new id is set on the object.</summary>
        public bool AddConsentGrant(Connection conn, TableOidcConsentGrant grant)
        {
            return Try(() =>
            {
                // the creation time, then the row
                grant.CreatedAt = DateTime.UtcNow;
                grant.Id = RowMapper.InsertRow(conn, "OidcConsentGrant", grant);
                return true;
            });
        }
    }
}
