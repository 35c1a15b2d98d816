using System;
using System.Data;
using SyleLioClassLib.Database;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>Reads and writes a tenant's OIDC clients ([OidcClient]; a client id is unique within a tenant).</summary>
    public class InterfaceOidcClient : InterfaceBase
    {
        private const string SetList =
            "[PartnerId]=@p0,[ClientId]=@p1,[ClientName]=@p2,[ClientSecretHash]=@p3,[ClientSecretSalt]=@p4,[RedirectUris]=@p5," +
            "[PostLogoutRedirectUris]=@p6,[AllowedGrantTypes]=@p7,[AllowedScopes]=@p8,[RequirePkce]=@p9,[RequireConsent]=@p10,[Enabled]=@p11," +
            "[FapiMode]=@p12,[OverrideRequestAcr]=@p13,[AcrSingleFactor]=@p14,[AcrMultiFactor]=@p15,[AccessTokenLifetimeSecs]=@p16," +
            "[IdTokenLifetimeSecs]=@p17,[RefreshTokenLifetimeSecs]=@p18,[AbsoluteSessionLifetimeSecs]=@p19,[IpWhitelist]=@p20," +
            "[BackchannelLogoutUri]=@p21,[FrontchannelLogoutUri]=@p22,[RequestObjectJwksUri]=@p23,[CreatedAt]=@p24,[UpdatedAt]=@p25";

        /// <summary>The client of this row id.</summary>
        public TableOidcClient GetOidcClient(Connection conn, int id)
        {
            return Try(() =>
            {
                DataTable rows = conn.Select("SELECT * FROM [OidcClient] WHERE [Id]=@p0", id);
                return RowMapper.First<TableOidcClient>(rows);
            });
        }

        /// <summary>The tenant's client of this client id.</summary>
        public TableOidcClient GetOidcClientByClientId(Connection conn, int partnerId, string clientId)
        {
            return Try(() =>
            {
                DataTable rows = conn.Select("SELECT * FROM [OidcClient] WHERE [PartnerId]=@p0 AND [ClientId]=@p1", partnerId, clientId);
                return RowMapper.First<TableOidcClient>(rows);
            });
        }

        /// <summary>Adds a client stamped with its creation time (UTC); on success its new id is set on the object.</summary>
        public bool AddOidcClient(Connection conn, TableOidcClient client)
        {
            return Try(() =>
            {
                // the creation time, then the row
                client.CreatedAt = DateTime.UtcNow;
                client.Id = conn.Insert("INSERT INTO [OidcClient] SET " + SetList, Values(client));
                return true;
            });
        }

        /// <summary>Writes every column of the client, stamped with the time of the change (UTC).</summary>
        public bool UpdateOidcClient(Connection conn, TableOidcClient client)
        {
            return Try(() =>
            {
                // the change time, then the values in column order and the row id
                client.UpdatedAt = DateTime.UtcNow;
                object[] values = Values(client);
                object[] args = new object[values.Length + 1];
                values.CopyTo(args, 0);
                args[values.Length] = client.Id;
                conn.Execute("UPDATE [OidcClient] SET " + SetList + " WHERE [Id]=@p26", args);
                return true;
            });
        }

        /// <summary>The client's values in the order of SetList.</summary>
        private static object[] Values(TableOidcClient client)
        {
            return new object[]
            {
                client.PartnerId, client.ClientId, client.ClientName, client.ClientSecretHash, client.ClientSecretSalt, client.RedirectUris,
                client.PostLogoutRedirectUris, client.AllowedGrantTypes, client.AllowedScopes, client.RequirePkce, client.RequireConsent,
                client.Enabled, client.FapiMode, client.OverrideRequestAcr, client.AcrSingleFactor, client.AcrMultiFactor,
                client.AccessTokenLifetimeSecs, client.IdTokenLifetimeSecs, client.RefreshTokenLifetimeSecs, client.AbsoluteSessionLifetimeSecs,
                client.IpWhitelist, client.BackchannelLogoutUri, client.FrontchannelLogoutUri, client.RequestObjectJwksUri, client.CreatedAt,
                client.UpdatedAt
            };
        }
    }
}
