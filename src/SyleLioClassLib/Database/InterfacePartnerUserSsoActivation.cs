using System;
using System.Linq;
using System.Security.Cryptography;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Database
{
    public partial class InterfacePartnerUserSsoActivation : InterfaceBase
    {
        /// <summary>The session of a mobile session token, or null.</summary>
        public TablePartnerUserSSOActivation FindAccountByMobileSessionToken(Connection conn, string sessionToken)
        {
            // no token, no session
            if (string.IsNullOrEmpty(sessionToken))
            {
                return null;
            }
            return Try(() => RowMapper.First<TablePartnerUserSSOActivation>(conn.Select("SELECT * FROM [PartnerUserSSOActivation] WHERE [SSO Mobile Session Token]=@p0", sessionToken)));
        }

        /// <summary>The user's latest SSO activation (not a session).</summary>
        public TablePartnerUserSSOActivation GetPartnerUseSsoActivationByPartnerUserId(Connection conn, int partnerId, int partnerUserId)
        {
            return Try(() => RowMapper.First<TablePartnerUserSSOActivation>(conn.Select(
                "SELECT * FROM [PartnerUserSSOActivation] WHERE [Partner Id]=@p0 AND [Partner User Id]=@p1 AND [SSO Mobile Session Token] IS NULL ORDER BY [Id] DESC", partnerId, partnerUserId)));
        }

        /// <summary>The activation row with the given [Unique Id] (the mobile app's activation key), or null.</summary>
        public TablePartnerUserSSOActivation FindAccountByUniqueIdentifier(Connection conn, string uniqueId)
        {
            // No key, no row
            if (string.IsNullOrEmpty(uniqueId))
            {
                return null;
            }
            return Try(() => RowMapper.First<TablePartnerUserSSOActivation>(conn.Select("SELECT * FROM [PartnerUserSSOActivation] WHERE [Unique Id]=@p0", uniqueId)));
        }

        /// <summary>Creates a session token for the user that expires after durationMinutes.</summary>
        public TablePartnerUserSSOActivation CreateSecureSsoSession(Connection conn, int partnerId, int partnerUserId, short durationMinutes,
            SecureSSOSessionTokenTypeEnum tokenType, string ipAddress = null, string ssoName = null)
        {
            // the session's row: a new token and its expiry
            string token = NewToken();
            DateTime expiration = DateTime.Now.AddMinutes(durationMinutes);
            int id = conn.Insert("INSERT INTO [PartnerUserSSOActivation] ([Partner Id],[Partner User Id],[Provision Date],[Provision Client IP Address],[SSO Name],[SSO Mobile Session Token],[Session Token Type],[Session Token Expiration]) " +
                                 "VALUES (@p0,@p1,NOW(),@p2,@p3,@p4,@p5,@p6)",
                partnerId, partnerUserId, ipAddress, ssoName, token, (short)tokenType, expiration);
            // the session as stored
            return new TablePartnerUserSSOActivation
            {
                Id = id,
                PartnerId = partnerId,
                PartnerUserId = partnerUserId,
                ProvisionClientIPAddress = ipAddress,
                SSOName = ssoName,
                SSOMobileSessionToken = token,
                SessionTokenType = (short)tokenType,
                SessionTokenExpiration = expiration
            };
        }

        /// <summary>Gives the session another durationMinutes from now (20, as the sign-in page creates it).</summary>
        public bool RenewSecureSsoSession(Connection conn, TablePartnerUserSSOActivation activation, int durationMinutes = 20)
        {
            // the new expiry, on the row and the object
            DateTime expiration = DateTime.Now.AddMinutes(durationMinutes);
            bool renewed = Try(() => conn.Execute("UPDATE [PartnerUserSSOActivation] SET [Session Token Expiration]=@p0 WHERE [Id]=@p1", expiration, activation.Id) > 0);
            if (renewed)
            {
                activation.SessionTokenExpiration = expiration;
            }
            return renewed;
        }

        /// <summary>A new random token: hex of 32 random bytes.</summary>
        internal static string NewToken()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }

            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
