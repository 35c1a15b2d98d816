using System;
using System.Linq;
using SolvoVex.Context;

namespace SolvoVex.Entity
{
    public partial class PartnerUserSsoactivation
    {
        /// <summary>Session token type of a session opened by a FIDO2 sign-in.</summary>
        public const short SESSION_SSO_AUTHENTICATION = (short)SessionType.LEGACY;

        public enum SecureSsoOptions
        {
            NONE = 0
        }

        /// <summary>The user's newest unexpired session, or null.</summary>
        public static PartnerUserSsoactivation GetCurrentSessionForUser(SolvoVexContext db, PartnerUser user)
        {
            var now = DateTime.Now;
            return db.PartnerUserSsoactivation
                .Where(x => x.PartnerId == user.PartnerId && x.PartnerUserId == user.Id && x.SessionTokenExpiration > now)
                .OrderByDescending(x => x.Id)
                .FirstOrDefault();
        }
    }
}
