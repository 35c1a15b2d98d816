/*
 * Links a partner user id to a group id within a tenant.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerGroupsUser
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int GroupId { get; set; }
        public int PartnerUserId { get; set; }
    }
}
