using System;
using System.Linq;
using SolvoVex.Context;

namespace SolvoVex.Entity
{
    /// <summary>
    /// PartnerUserSsoactivation.SessionTokenType values.
    /// </summary>
    public enum SessionType : short
    {
        NONE = 0,
        LEGACY = 1,
        JWT = 2,
        Jwt = JWT
    }

    /// <summary>
    /// A sign-in session (or an SSO name alias) of a partner user.
    /// </summary>
    public partial class PartnerUserSsoactivation
    {
        public bool IsExpired => SessionTokenExpiration == null || SessionTokenExpiration.Value <= DateTime.Now;

        /// <summary>
        /// The unexpired session whose token is the given OAuth token; JWT sessions are found by id
        /// only, never by their "JWT" marker.
        /// </summary>
        public static PartnerUserSsoactivation GetByOAuthToken(SolvoVexContext db, string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }
            return db.PartnerUserSsoactivation.FirstOrDefault(session => session.SsoMobileSessionToken == token
                && session.SessionTokenType != (short)SessionType.JWT
                && session.SessionTokenExpiration > DateTime.Now);
        }

        /// <summary>
        /// The user who owns the given SSO name in the tenant, or null.
        /// </summary>
        public static PartnerUser FindAccountBySsoName(SolvoVexContext db, int partnerId, string ssoName, bool checkIfDisabled)
        {
            var userId = db.PartnerUserSsoactivation.Where(session => session.PartnerId == partnerId && session.SsoName == ssoName)
                .Select(session => (int?)session.PartnerUserId).FirstOrDefault();
            if (userId == null)
            {
                return null;
            }
            return db.PartnerUser.FirstOrDefault(user => user.Id == userId && (!checkIfDisabled || user.DisabledDate == null));
        }

        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int PartnerUserId { get; set; }
        public string Recovery { get; set; }
        public string Password { get; set; }
        public DateTime? ProvisionDate { get; set; }
        public string ProvisionClientIpAddress { get; set; }
        public string UniqueId { get; set; }
        public int? SecureSsoOption { get; set; }
        public string SsoName { get; set; }
        public string SsoMobileSessionToken { get; set; }
        public short? SessionTokenType { get; set; }
        public DateTime? SessionTokenExpiration { get; set; }
    }
}
