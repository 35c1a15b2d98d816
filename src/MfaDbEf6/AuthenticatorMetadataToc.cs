/*
 * Entity holding a serial number and a next-update time, both nullable, keyed by ID.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class AuthenticatorMetadataToc
    {
        public int ID { get; set; }
        public Nullable<int> serial_number { get; set; }
        public Nullable<System.DateTime> next_update { get; set; }
    }
}
