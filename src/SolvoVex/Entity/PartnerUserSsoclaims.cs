/*
 * Holds the claims text a partner user has for one app in a tenant.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerUserSsoclaims
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int PartnerUserId { get; set; }
        public int AppId { get; set; }
        public string Claims { get; set; }
    }
}
