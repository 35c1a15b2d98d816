/*
 * Holds one user's SSO activation state for a partner, including provisioning details and a mobile
 * session token with its type and expiry.
 */
using System;

namespace MfaDbEf6
{
    public partial class PartnerUserSSOActivation
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public int Partner_User_Id { get; set; }
        public string Recovery { get; set; }
        public string Password { get; set; }
        public Nullable<DateTime> Provision_Date { get; set; }
        public string Provision_Client_IP_Address { get; set; }
        public string Unique_Id { get; set; }
        public Nullable<int> Secure_SSO_Option { get; set; }
        public string SSO_Name { get; set; }
        public string SSO_Mobile_Session_Token { get; set; }
        public Nullable<short> Session_Token_Type { get; set; }
        /// <summary>
        /// Nullable, so a record can hold a token with no expiry, and code reading this value must
        /// handle null.
        /// </summary>
        public Nullable<DateTime> Session_Token_Expiration { get; set; }
    }
}
