/*
 * Holds one OTP record for a partner user. Counter is stored as a string, and Used_Date is
 * required.
 */
using System;

namespace MfaDbEf6
{
    public partial class PartnerUserOTP
    {
        public int Id { get; set; }
        public int Partner_User_Id { get; set; }
        public string OTP { get; set; }
        public DateTime Used_Date { get; set; }
        public string Counter { get; set; }
        public string Printed_Serial_Number { get; set; }
    }
}
