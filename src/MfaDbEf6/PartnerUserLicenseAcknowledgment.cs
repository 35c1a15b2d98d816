/*
 * Holds one license acknowledgment by a partner user. Its non-nullable dates read
 * DateTime.MinValue until they are set.
 */
using System;

namespace MfaDbEf6
{
    public partial class PartnerUserLicenseAcknowledgment
    {
        public int Id { get; set; }
        public int PartnerUserId { get; set; }
        public DateTime AcknowledgeDate { get; set; }
        public DateTime ExpiresDate { get; set; }

        public virtual PartnerUser PartnerUser { get; set; }
    }
}
