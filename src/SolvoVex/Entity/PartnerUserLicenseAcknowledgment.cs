/*
 * Holds when a partner user acknowledged the licence and when that runs out, the columns the
 * acknowledgments query reads.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerUserLicenseAcknowledgment
    {
        public int Id { get; set; }
        public int PartnerUserId { get; set; }
        public DateTime AcknowledgeDate { get; set; }
        public DateTime ExpiresDate { get; set; }
        public PartnerUser PartnerUser { get; set; }
    }
}
