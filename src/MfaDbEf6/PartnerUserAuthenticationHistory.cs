/*
 * Holds one authentication attempt by a partner user. It links to that user and to the method used
 * both by id columns and by virtual navigation properties.
 */
namespace MfaDbEf6
{
    public partial class PartnerUserAuthenticationHistory
    {
        public int Id { get; set; }
        public int PartnerUserId { get; set; }
        public int AuthenticationMethodId { get; set; }
        public System.DateTime Date { get; set; }
        public string Result { get; set; }
        public int ResultCode { get; set; }
        /// <summary>
        /// Severity is an int here, while the audit record stores it as a short.
        /// </summary>
        public int Severity { get; set; }
        public string PrintedSerialNumber { get; set; }
        public string RequestData { get; set; }
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }

        public virtual AuthenticationMethod AuthenticationMethod { get; set; }
        public virtual PartnerUser PartnerUser { get; set; }
    }
}
