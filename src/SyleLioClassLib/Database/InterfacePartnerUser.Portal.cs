using System;
using System.Data;

namespace SyleLioClassLib.Database
{
    // The portal's user pages: add, change and check users.
    public partial class InterfacePartnerUser
    {
        /// <summary>What a user's stored password is set to when an administrator resets the PIN.</summary>
        public static class PartnerUserPassword
        {
            public const string Reset = "*PIN-RESET*";
        }

        /// <summary>Adds the user (and its SSO activation row, when given) and sets their new Ids.</summary>
        public bool InsertPartnerUser(Connection conn, TablePartnerUser partnerUser, TablePartnerUserSSOActivation partnerUserSsoActivation)
        {
            try
            {
                // the user row, created now
                LastError = string.Empty;
                if (!partnerUser.CreatedDate.HasValue)
                {
                    partnerUser.CreatedDate = DateTime.Now;
                }
                partnerUser.Id = conn.Insert(
                    "INSERT INTO [PartnerUser] ([Partner Id],[Login Name],[Login Password],[Disabled Date],[First Name],[Last Name],[Email],[Cell Phone]," +
                    "[Admin Privilege],[Super Admin Privilege],[Created Date],[Group Id],[TimeZone],[Password Expiration Date],[Bypass MFA],[VIP],[FailedUsernamePasswordLoginAttempts]) " +
                    "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16)",
                    partnerUser.PartnerId, partnerUser.LoginName, partnerUser.LoginPassword, partnerUser.DisabledDate, partnerUser.FirstName,
                    partnerUser.LastName, partnerUser.Email, partnerUser.CellPhone, partnerUser.AdminPrivilege, partnerUser.SuperAdminPrivilege,
                    partnerUser.CreatedDate, partnerUser.GroupId, partnerUser.TimeZone, partnerUser.PasswordExpirationDate, partnerUser.BypassMFA,
                    partnerUser.VIP, partnerUser.FailedUsernamePasswordLoginAttempts ?? 0);

                // the user's mobile SSO activation, with a new activation code
                if (partnerUserSsoActivation != null)
                {
                    partnerUserSsoActivation.PartnerId = partnerUser.PartnerId;
                    partnerUserSsoActivation.PartnerUserId = partnerUser.Id;
                    if (string.IsNullOrEmpty(partnerUserSsoActivation.UniqueId))
                    {
                        partnerUserSsoActivation.UniqueId = Util.GenerateUniqueIdentifier();
                    }
                    InterfacePartnerUserSsoActivation activations = new InterfacePartnerUserSsoActivation();
                    if (!activations.InsertPartnerUserSsoActivation(conn, partnerUserSsoActivation))
                    {
                        LastError = activations.GetLastError();
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves the user's profile, role, password, options and (with updateDisabledDate) the
        /// disabled date, and its SSO activation row when given.
        /// </summary>
        public bool UpdatePartnerUser(Connection conn, TablePartnerUser partnerUser, TablePartnerUserSSOActivation partnerUserSsoActivation, bool updateDisabledDate)
        {
            try
            {
                // the user row (the disabled date only when asked)
                LastError = string.Empty;
                conn.Execute(
                    "UPDATE [PartnerUser] SET [Login Name]=@p0,[Login Password]=@p1,[First Name]=@p2,[Last Name]=@p3,[Email]=@p4,[Cell Phone]=@p5," +
                    "[Admin Privilege]=@p6,[Super Admin Privilege]=@p7,[TimeZone]=@p8,[Password Expiration Date]=@p9,[Bypass MFA]=@p10,[VIP]=@p11," +
                    "[FailedUsernamePasswordLoginAttempts]=@p12" + (updateDisabledDate ? ",[Disabled Date]=@p14" : string.Empty) + " WHERE [Id]=@p13",
                    partnerUser.LoginName, partnerUser.LoginPassword, partnerUser.FirstName, partnerUser.LastName, partnerUser.Email, partnerUser.CellPhone,
                    partnerUser.AdminPrivilege, partnerUser.SuperAdminPrivilege, partnerUser.TimeZone, partnerUser.PasswordExpirationDate,
                    partnerUser.BypassMFA, partnerUser.VIP, partnerUser.FailedUsernamePasswordLoginAttempts ?? 0, partnerUser.Id, partnerUser.DisabledDate);

                // the SSO activation row
                if (partnerUserSsoActivation != null)
                {
                    InterfacePartnerUserSsoActivation activations = new InterfacePartnerUserSsoActivation();
                    if (!activations.UpdatePartnerUserSSoActivation(conn, partnerUserSsoActivation))
                    {
                        LastError = activations.GetLastError();
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>True when another user of the same tenant already has the user's login name (or the check fails).</summary>
        public bool IsUserNameInUse(Connection conn, TablePartnerUser partnerUser)
        {
            try
            {
                // count the tenant's other users of that name
                LastError = string.Empty;
                object count = conn.Scalar("SELECT COUNT(*) FROM [PartnerUser] WHERE [Partner Id]=@p0 AND [Login Name]=@p1 AND [Id]<>@p2",
                    partnerUser.PartnerId, partnerUser.LoginName, partnerUser.Id);
                return Convert.ToInt32(count) > 0;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return true;
            }
        }

        /// <summary>Sets the user's count of failed user name / password sign-ins back to 0.</summary>
        public bool ResetFailedUsernamePasswordAttempts(Connection conn, TablePartnerUser partnerUser)
        {
            try
            {
                // clear the counter in the row and the object
                LastError = string.Empty;
                conn.Execute("UPDATE [PartnerUser] SET [FailedUsernamePasswordLoginAttempts]=0 WHERE [Id]=@p0", partnerUser.Id);
                partnerUser.FailedUsernamePasswordLoginAttempts = 0;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }
}
