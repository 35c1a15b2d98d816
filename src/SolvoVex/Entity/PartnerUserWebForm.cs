/*
 * Holds a user's saved login name and password for one SSO app, with an extra field and the last
 * login time.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerUserWebForm
    {
        public int Id { get; set; }
        public int PartnerUserId { get; set; }
        public int PartnerSsoAppsId { get; set; }
        public string LoginName { get; set; }
        public string LoginPassword { get; set; }
        public string CExtra1 { get; set; }
        public DateTime? LastLoginDate { get; set; }
    }
}
