using System;

namespace SyleLioClassLib.Database
{
    // Data access only the SOAP doors of the 008 site call (PribeRio, DalriTra, EventLogSyncServiceLib).

    /// <summary>A row of [PartnerUserTransaction]: a transaction waiting for (or given) the user's approval.</summary>
    public class TablePartnerUserTransaction
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int? PartnerUserId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string ApprovalCode { get; set; }
        public DateTime? ReviewDate { get; set; }
        /// <summary>"Y" approved, "N" denied, null pending.</summary>
        public string Approved { get; set; }
        public string TransactionReferenceCode { get; set; }
        public string Message { get; set; }
    }
}
