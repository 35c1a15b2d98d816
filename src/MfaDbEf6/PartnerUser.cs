/*
 * Holds one partner user's account record along with its related child records. The constructor
 * fills the three collection properties with empty HashSets, so children can be added to a new
 * instance without null checks. The setters still let those collections be replaced or set to
 * null. Scalar properties carry no validation. Only Id, Partner_Id, Bypass_MFA and VIP are
 * non-nullable value types, and they read 0 on a new instance.
 */
using System;
using System.Collections.Generic;

namespace MfaDbEf6
{
    public partial class PartnerUser
    {
        public PartnerUser()
        {
            this.PartnerUserAuthenticationHistories = new HashSet<PartnerUserAuthenticationHistory>();
            this.PartnerUserEmails = new HashSet<PartnerUserEmail>();
            this.PartnerUserLicenseAcknowledgments = new HashSet<PartnerUserLicenseAcknowledgment>();
        }
        public int Id { get; set; }
        /// <summary>
        /// Non-nullable, unlike Partner_Id on the settings class, so every user carries a partner
        /// id, which is 0 until it is set.
        /// </summary>
        public int Partner_Id { get; set; }
        public string Login_Name { get; set; }
        public string Login_Password { get; set; }
        public Nullable<System.DateTime> Disabled_Date { get; set; }
        public string First_Name { get; set; }
        public string Last_Name { get; set; }
        public string Email { get; set; }
        public string Cell_Phone { get; set; }
        public string Admin_Privilege { get; set; }
        public string Super_Admin_Privilege { get; set; }
        public Nullable<System.DateTime> Last_Login_Date { get; set; }
        public Nullable<System.DateTime> Created_Date { get; set; }
        public Nullable<int> Group_Id { get; set; }
        public string TimeZone { get; set; }
        public Nullable<int> TimeZoneOffset { get; set; }
        public string SMSEmail { get; set; }
        public Nullable<short> Use_SMS_Email { get; set; }
        public string IV { get; set; }
        public string Salt { get; set; }
        public Nullable<System.DateTime> Password_Expiration_Date { get; set; }
        public string Password_Recovery_Token { get; set; }
        public Nullable<System.DateTime> Password_Recovery_Token_Expiration_Date { get; set; }
        public string Push_Token { get; set; }
        public string Push_Token_Type { get; set; }
        /// <summary>
        /// Plain shorts rather than nullable ones, so a user record always has a value here,
        /// defaulting to 0.
        /// </summary>
        public short Bypass_MFA { get; set; }
        public short VIP { get; set; }

        /// <summary>
        /// Virtual, so a derived type can override these accessors. Each child type holds a
        /// PartnerUserId pointing back to this user.
        /// </summary>
        public virtual ICollection<PartnerUserAuthenticationHistory> PartnerUserAuthenticationHistories { get; set; }
        public virtual ICollection<PartnerUserEmail> PartnerUserEmails { get; set; }
        public virtual ICollection<PartnerUserLicenseAcknowledgment> PartnerUserLicenseAcknowledgments { get; set; }
    }
}
