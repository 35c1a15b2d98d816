/*
 * Links a partner user to an SSO role within a tenant.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerSsorolesUsers
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int RoleId { get; set; }
        public int PartnerUserId { get; set; }
    }
}
