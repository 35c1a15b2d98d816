/*
 * Holds one transaction record for a partner, optionally tied to a user, with its approval code
 * and review date.
 */
using System;

namespace MfaDbEf6
{
    public partial class PartnerUserTransaction
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public Nullable<int> Partner_User_Id { get; set; }
        public DateTime Transaction_Date { get; set; }
        public string Approval_Code { get; set; }
        public Nullable<DateTime> Review__Date { get; set; }
        /// <summary>
        /// A string rather than a flag, so its allowed values are set by the code that writes it,
        /// not by this type.
        /// </summary>
        public string Approved { get; set; }
        public string Transaction_Reference_Code { get; set; }
        public string Message { get; set; }
    }
}
