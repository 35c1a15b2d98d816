using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [PartnerUserSSOActivation]: a mobile/SSO activation or a session token.</summary>
    public partial class TablePartnerUserSSOActivation
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int PartnerUserId { get; set; }
        public string Recovery { get; set; }
        public string Password { get; set; }
        public DateTime? ProvisionDate { get; set; }
        public string ProvisionClientIPAddress { get; set; }

        /// <summary>The same column under the name the portal's user page writes.</summary>
        public string ProvisionClientIpAddress
        {
            get
            {
                return ProvisionClientIPAddress;
            }
            set
            {
                ProvisionClientIPAddress = value;
            }
        }

        public string UniqueId { get; set; }
        public int? SecureSSOOption { get; set; }
        public string SSOName { get; set; }
        public string SSOMobileSessionToken { get; set; }
        public short? SessionTokenType { get; set; }
        public DateTime? SessionTokenExpiration { get; set; }

        /// <summary>Ends the session of this token (the row keeps the user's activation; the token goes).</summary>
        public void DeleteBySessionToken(Connection conn, string sessionToken)
        {
            conn.Execute("UPDATE [PartnerUserSSOActivation] SET [SSO Mobile Session Token]=NULL, [Session Token Expiration]=NULL WHERE [Id]=@p0 AND [SSO Mobile Session Token]=@p1",
                Id, sessionToken);
            SSOMobileSessionToken = null;
        }
    }
}
