/*
 * Links a tenant to an optional user, app policy and group.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerUserSso
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int? PartnerUserId { get; set; }
        public int? AppPolicyId { get; set; }
        public int? PartnerGroupId { get; set; }
    }
}
