using System;
using SyleLioClassLib.Database;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>Reads and writes the authorization codes of the OIDC provider ([OidcAuthorizationCode]).</summary>
    public class InterfaceOidcAuthorizationCode : InterfaceBase
    {
        /// <summary>Stores a code stamped with its creation time (UTC); on success its new id is set on the object.</summary>
        public bool AddAuthorizationCode(Connection conn, TableOidcAuthorizationCode code)
        {
            return Try(() =>
            {
                // the creation time, then the row
                code.CreatedAt = DateTime.UtcNow;
                code.Id = RowMapper.InsertRow(conn, "OidcAuthorizationCode", code);
                return true;
            });
        }

        /// <summary>The code stored under this hash, or null.</summary>
        public TableOidcAuthorizationCode GetAuthorizationCodeByHash(Connection conn, string codeHash)
        {
            return Try(() =>
            {
                return RowMapper.First<TableOidcAuthorizationCode>(conn.Select("SELECT * FROM [OidcAuthorizationCode] WHERE [CodeHash]=@p0", codeHash));
            });
        }

        /// <summary>
        /// Marks the code consumed now; false when it was consumed already (by a concurrent exchange): only one
        /// update can find it unconsumed.
        /// </summary>
        public bool ConsumeAuthorizationCode(Connection conn, TableOidcAuthorizationCode code)
        {
            return Try(() =>
            {
                DateTime now = DateTime.UtcNow;
                int rows = conn.Execute("UPDATE [OidcAuthorizationCode] SET [ConsumedAt]=@p0 WHERE [Id]=@p1 AND [ConsumedAt] IS NULL", now, code.Id);
                if (rows == 1)
                {
                    code.ConsumedAt = now;
                }
                return rows == 1;
            });
        }

        /// <summary>Records on the code the jti of the access token issued for it.</summary>
        public bool RecordAccessTokenJti(Connection conn, TableOidcAuthorizationCode code, string accessTokenJti)
        {
            return Try(() =>
            {
                conn.Execute("UPDATE [OidcAuthorizationCode] SET [AccessTokenJti]=@p0 WHERE [Id]=@p1", accessTokenJti, code.Id);
                code.AccessTokenJti = accessTokenJti;
                return true;
            });
        }
    }
}
