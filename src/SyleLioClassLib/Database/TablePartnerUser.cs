using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [PartnerUser] (a user of a tenant).</summary>
    public partial class TablePartnerUser
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string LoginName { get; set; }
        public string LoginPassword { get; set; }
        public DateTime? DisabledDate { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string CellPhone { get; set; }
        /// <summary>Set once the user confirmed the cell phone number (an SMS goes only to a confirmed one).</summary>
        public string CellPhoneVerified { get; set; }
        public string AdminPrivilege { get; set; }
        public string SuperAdminPrivilege { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public DateTime? CreatedDate { get; set; }
        public int? GroupId { get; set; }
        public string TimeZone { get; set; }
        public int? TimeZoneOffset { get; set; }
        /// <summary>Holds the pending push/SMS request's approval time (DateTime.ToBinary) once approved.</summary>
        public string SMSEmail { get; set; }
        public short? UseSMSEmail { get; set; }
        public string IV { get; set; }
        public string Salt { get; set; }
        public DateTime? PasswordExpirationDate { get; set; }
        public string PasswordRecoveryToken { get; set; }
        public DateTime? PasswordRecoveryTokenExpirationDate { get; set; }
        /// <summary>Id of the pending push request (null when none).</summary>
        public string PushToken { get; set; }
        public string PushTokenType { get; set; }
        public string PushChallenge { get; set; }
        public short BypassMFA { get; set; }
        public short VIP { get; set; }
        public int? FailedUsernamePasswordLoginAttempts { get; set; }
        /// <summary>1 once the user finished the portal's onboarding tour.</summary>
        public int OnboardingTourCompleted { get; set; }

        /// <summary>Saves the pending push request fields (SMSEmail, PushToken, PushTokenType, PushChallenge).</summary>
        public void UpdatePushRequestInfo(Connection conn)
        {
            conn.Execute("UPDATE [PartnerUser] SET [SMSEmail]=@p0, [Push Token]=@p1, [Push Token Type]=@p2, [PushChallenge]=@p3 WHERE [Id]=@p4",
                SMSEmail, PushToken, PushTokenType, PushChallenge, Id);
        }

        /// <summary>The user's administrator role (SyleLioUserRoleUtility.GetAdminRole).</summary>
        public Enums.AdminRoleEnum GetAdminRole()
        {
            return SyleLioUserRoleUtility.GetAdminRole(this);
        }

        /// <summary>The user is a super admin (SyleLioUserRoleUtility.IsUserSuperAdmin).</summary>
        public bool IsUserSuperAdmin()
        {
            return SyleLioUserRoleUtility.IsUserSuperAdmin(this);
        }

        /// <summary>Saves OnboardingTourCompleted.</summary>
        public void UpdateOnboardingTourCompleted(Connection conn)
        {
            conn.Execute("UPDATE [PartnerUser] SET [OnboardingTourCompleted]=@p0 WHERE [Id]=@p1", OnboardingTourCompleted, Id);
        }

        public void UpdateSmsInternalId(Connection conn)
        {
            conn.Execute("UPDATE [PartnerUser] SET [SMSEmail]=@p0 WHERE [Id]=@p1", SMSEmail, Id);
        }
    }
}
