/*
 * Holds a user transaction for a tenant and an optional user: its date, approval code, review
 * date, approval state, reference code and message.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerUserTransaction
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int? PartnerUserId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string ApprovalCode { get; set; }
        public DateTime? ReviewDate { get; set; }
        /// <summary>
        /// A string, not a bool.
        /// </summary>
        public string Approved { get; set; }
        public string TransactionReferenceCode { get; set; }
        public string Message { get; set; }
    }
}
