/*
 * Holds one audit entry for a partner or partner-user action. It has no behavior and no navigation
 * properties, and it links to partners and users only through nullable id columns.
 */
using System;

namespace MfaDbEf6
{
    public partial class PartnerUserAudit
    {
        public int Id { get; set; }
        public int Action { get; set; }
        public string Result { get; set; }
        public int ResultCode { get; set; }
        public short Severity { get; set; }
        public DateTime Date { get; set; }
        public short Type { get; set; }
        public Nullable<int> Partner_User_Id { get; set; }
        public Nullable<int> Partner_Id { get; set; }
        public Nullable<short> Archive { get; set; }
        public Nullable<System.DateTime> Date_Resolved { get; set; }
        /// <summary>
        /// Both resolution fields are nullable and set independently, and nothing here keeps them
        /// consistent with each other.
        /// </summary>
        public Nullable<int> Resolved_Partner_User_Id { get; set; }
        public Nullable<System.DateTime> RemoteSyncDate { get; set; }
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
        public string ApiKeyName { get; set; }
        public string RequestData { get; set; }
    }
}
