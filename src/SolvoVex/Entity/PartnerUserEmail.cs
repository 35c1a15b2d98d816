/*
 * Holds one email address of a partner user, with a primary flag and the owning user object.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerUserEmail
    {
        public int Id { get; set; }
        public int PartnerUserId { get; set; }
        public string EmailAddress { get; set; }
        public bool IsPrimary { get; set; }
        public PartnerUser PartnerUser { get; set; }
    }
}
