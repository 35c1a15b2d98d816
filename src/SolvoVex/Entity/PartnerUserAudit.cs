/*
 * Builds and holds one audit row about a partner user's action: what was done, its result and
 * code, severity and type, when it happened, tenant, user, IP addresses, and its resolution and
 * sync details. Every constructor chains to the parameterless one, so Date starts at the local
 * time now unless a later step sets it.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerUserAudit
    {
        public PartnerUserAudit()
        {
            // Local time, not UTC; the constructor that takes a date overwrites it after this
            // runs.
            Date = DateTime.Now;
        }

        public PartnerUserAudit(int partnerId, int? partnerUserId) : this()
        {
            PartnerId = partnerId;
            PartnerUserId = partnerUserId;
        }

        /// <summary>
        /// A null user (a sign-in attempt that found nobody) leaves the row without user and tenant.
        /// </summary>
        public PartnerUserAudit(PartnerUser user, string ipv4 = null) : this()
        {
            PartnerId = user?.PartnerId;
            PartnerUserId = user?.Id;
            Ipv4 = ipv4;
        }

        /// <summary>
        /// Ties the row to a token by its printed serial, as PartnerUserOtp does.
        /// </summary>
        public string PrintedSerialNumber { get; set; }
        public int Id { get; set; }
        public int Action { get; set; }
        public string Result { get; set; }
        public int ResultCode { get; set; }
        /// <summary>
        /// A short; AuditSeverity values (Information 1, Error 3) need a cast to short.
        /// </summary>
        public short Severity { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// A short; AuditType values (Info 1, Failure 2) need a cast to short.
        /// </summary>
        public short Type { get; set; }
        public int? PartnerUserId { get; set; }
        public int? PartnerId { get; set; }
        public short? Archive { get; set; }
        public DateTime? DateResolved { get; set; }
        public int? ResolvedPartnerUserId { get; set; }
        public DateTime? RemoteSyncDate { get; set; }
        public string Ipv4 { get; set; }
        public string Ipv6 { get; set; }
        public string ApiKeyName { get; set; }
        public string RequestData { get; set; }
    }
}
