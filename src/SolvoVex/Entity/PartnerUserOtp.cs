using System;
using System.Linq;
using SolvoVex.Context;

namespace SolvoVex.Entity
{
    /// <summary>
    /// A one-time code already used with a token, kept so it is not accepted twice.
    /// </summary>
    public partial class PartnerUserOtp
    {
        public static bool IsOtpAlreadyUsedForPsn(SolvoVexContext db, string otp, string psn)
        {
            return db.PartnerUserOtp.Any(used => used.PrintedSerialNumber == psn && used.Otp == otp);
        }

        public int Id { get; set; }
        public int PartnerUserId { get; set; }
        public string Otp { get; set; }
        public DateTime UsedDate { get; set; }
        public string Counter { get; set; }
        public string PrintedSerialNumber { get; set; }
    }
}
