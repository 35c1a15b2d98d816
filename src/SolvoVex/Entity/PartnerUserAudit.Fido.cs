using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolvoVex.Entity
{
    public partial class PartnerUserAudit
    {
        public PartnerUserAudit(int partnerId) : this()
        {
            PartnerId = partnerId;
        }

        public PartnerUserAudit(int partnerId, int partnerUserId, DateTime date) : this(partnerId, partnerUserId)
        {
            Date = date;
        }

        /// <summary>The authentication method a sign-in record is about (not stored in the audit row).</summary>
        [NotMapped]
        public AuthenticationMethod AuthenticationMethod { get; set; }

        /// <summary>Audit types the FIDO UAF service records.</summary>
        public enum AuditType
        {
            Info = 1,
            Failure = 2
        }

        public enum AuditSeverity
        {
            Information = 1,
            Error = 3
        }
    }
}
