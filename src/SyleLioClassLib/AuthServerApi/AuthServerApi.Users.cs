using System;
using System.Data;
using System.Linq;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib
{
    /// <summary>Users: find, validate password, update, delete, passwords, enrolment.</summary>
    public partial class AuthServerApi
    {
        /// <summary>The tenant's user of this login (or e-mail); audited.</summary>
        public TablePartnerUser FindUser(Connection conn, TablePartner partner, string userLogin)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            Audit(conn, AuditAction.FindUser, user != null, partner, user, "Find user " + userLogin);
            return user;
        }

        /// <summary>Like FindUser; discoverable also finds the user by an SSO name of its activations.</summary>
        public TablePartnerUser FindUserEx(Connection conn, TablePartner partner, string userLogin, bool discoverable)
        {
            ClearError();
            // by login, else by the SSO name of one of its activations
            TablePartnerUser user = LoadUser(conn, partner, userLogin);
            if (user == null && discoverable && !userLogin.IsNullOrEmpty())
            {
                user = RowMapper.First<TablePartnerUser>(conn.Select(
                    "SELECT u.* FROM [PartnerUser] u JOIN [PartnerUserSSOActivation] a ON a.[Partner User Id]=u.[Id] WHERE u.[Partner Id]=@p0 AND a.[SSO Name]=@p1",
                    partner.Id, userLogin));
            }
            if (user == null)
            {
                Fail(AuditResultCode.PartnerUserNotFound, "User not found: " + userLogin);
            }

            Audit(conn, AuditAction.FindUser, user != null, partner, user, "Find user " + userLogin);
            return user;
        }

        /// <summary>The tenant's users as a DataSet (table 0: Id, Login Name, First Name, Last Name, Email).</summary>
        public DataSet FindUsers(Connection conn, TablePartner partner, string filter, FindUserFilterTypeEnum filterType)
        {
            ClearError();
            // the condition the filter type asks for (LIKE patterns escape the filter's own % and _)
            string where;
            object value = filter ?? string.Empty;
            switch (filterType)
            {
                case FindUserFilterTypeEnum.FindUsersStartsWith:
                    where = "[Login Name] LIKE @p1";
                    value = (filter ?? string.Empty).Replace("%", "\\%").Replace("_", "\\_") + "%";
                    break;
                case FindUserFilterTypeEnum.FindUsersEmailAddress:
                    where = "[Email]=@p1";
                    break;
                case FindUserFilterTypeEnum.FindUsersRawQuery:
                    where = "([Login Name] LIKE @p1 OR [Email] LIKE @p1 OR [First Name] LIKE @p1 OR [Last Name] LIKE @p1)";
                    value = "%" + (filter ?? string.Empty).Replace("%", "\\%").Replace("_", "\\_") + "%";
                    break;
                default:
                    where = "@p1 IS NOT NULL";
                    break;
            }
            // the tenant's users that match
            DataTable table = conn.Select("SELECT [Id],[Login Name],[First Name],[Last Name],[Email] FROM [PartnerUser] WHERE [Partner Id]=@p0 AND " + where + " ORDER BY [Login Name]", partner.Id, value);
            DataSet set = new DataSet();
            set.Tables.Add(table);
            Audit(conn, AuditAction.FindUsers, true, partner, null, "Find users: " + table.Rows.Count);
            return set;
        }

        /// <summary>Checks the user's password (stored as the tenant's key provider writes it). Disabled users fail.</summary>
        public TablePartnerUser ValidateUser(Connection conn, TablePartner partner, string userLogin, string password)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                Audit(conn, AuditAction.LoginFailed, false, partner, null, "Validate user " + userLogin);
                return null;
            }

            // the stored password in clear
            string stored;
            try
            {
                stored = new InterfacePartnerSettings().GetKeyProviderInfo(conn, partner.Id).Reveal(user.LoginPassword);
            }
            catch (Exception ex)
            {
                Fail(AuditResultCode.PartnerUserLoginFailed, ex.Message);
                Audit(conn, AuditAction.LoginFailed, false, partner, user, "Validate user");
                return null;
            }
            // a disabled user, a wrong password, a pending reset or an expired password fail
            if (user.DisabledDate.HasValue)
            {
                Fail(AuditResultCode.InvalidPartnerUserLogin, "User is disabled");
            }
            else if (stored.IsNullOrEmpty() || password == null || !string.Equals(stored, password, StringComparison.Ordinal))
            {
                Fail(AuditResultCode.PartnerUserLoginFailed, "Invalid user name or password");
            }
            else if (!user.PasswordRecoveryToken.IsNullOrEmpty())
            {
                Fail(AuditResultCode.PinResetMode, "A password reset is pending");
            }
            else if (PasswordExpired(conn, partner, user))
            {
                Fail(AuditResultCode.PartnerUserPasswordExpired, "The password has expired and must be changed");
            }

            // the login is recorded: its date, or one more failed attempt
            bool valid = ErrorCode == AuditResultCode.Success;
            if (valid)
            {
                conn.Execute("UPDATE [PartnerUser] SET [Last Login Date]=NOW(), [FailedUsernamePasswordLoginAttempts]=0 WHERE [Id]=@p0", user.Id);
                Audit(conn, AuditAction.OTPValidation, true, partner, user, "Validate user " + userLogin);
                return user;
            }

            conn.Execute("UPDATE [PartnerUser] SET [FailedUsernamePasswordLoginAttempts]=COALESCE([FailedUsernamePasswordLoginAttempts],0)+1 WHERE [Id]=@p0", user.Id);
            Audit(conn, AuditAction.LoginFailed, false, partner, user, "Validate user " + userLogin);
            return null;
        }

        /// <summary>
        /// The password must be changed: its expiry date has passed, or the tenant's passwords
        /// expire ([Password Expiration Days]) and the user never set one (first login).
        /// </summary>
        protected static bool PasswordExpired(Connection conn, TablePartner partner, TablePartnerUser user)
        {
            if (user.PasswordExpirationDate.HasValue)
            {
                return user.PasswordExpirationDate.Value < DateTime.Now;
            }

            return new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id)?.PasswordExpirationDays != null;
        }

        /// <summary>Saves the fields a caller changed (names, e-mail, mobile, a new password; disabled date when asked).</summary>
        public bool UpdateUser(Connection conn, TablePartner partner, TablePartnerUser changes, bool updateDisabledDate, string ssoProvider)
        {
            ClearError();
            // the user by id, else by login
            TablePartnerUser user;
            if (changes.Id > 0)
            {
                user = new InterfacePartnerUser().GetPartnerUser(conn, changes.Id);
            }
            else
            {
                user = LoadUser(conn, partner, changes.LoginName);
            }
            if (user == null || user.PartnerId != partner.Id)
            {
                return Audit(conn, AuditAction.UpdateUser, Fail(AuditResultCode.PartnerUserNotFound, "User not found"), partner, null, "Update user");
            }

            // the fields given replace the stored ones; the disabled date only when asked
            DateTime? disabledDate = user.DisabledDate;
            if (updateDisabledDate)
            {
                disabledDate = changes.DisabledDate;
            }
            conn.Execute("UPDATE [PartnerUser] SET [First Name]=@p0,[Last Name]=@p1,[Email]=@p2,[Cell Phone]=@p3,[Disabled Date]=@p4 WHERE [Id]=@p5",
                changes.FirstName ?? user.FirstName, changes.LastName ?? user.LastName, changes.Email ?? user.Email, changes.CellPhone ?? user.CellPhone,
                disabledDate, user.Id);
            // a new password (or PIN) as typed: stored per the key provider, its expiry moved on
            if (!changes.LoginPassword.IsNullOrEmpty() && changes.LoginPassword != user.LoginPassword)
            {
                SetPassword(conn, partner, user, changes.LoginPassword);
            }

            return Audit(conn, AuditAction.UpdateUser, true, partner, user, "User updated " + user.LoginName);
        }

        /// <summary>Deletes the user; removeRelated also deletes its tokens, keys and sessions (else tokens are unassigned).</summary>
        public bool DeleteUser(Connection conn, TablePartner partner, string userLogin, bool removeRelated)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.DeleteUser, false, partner, null, "Delete user " + userLogin);
            }

            // the user's tokens, keys and push registrations go, or its tokens go back to stock
            if (removeRelated)
            {
                conn.Execute("DELETE FROM [DeviceFIDOApp] WHERE [Partner User Id]=@p0", user.Id);
                conn.Execute("DELETE FROM [MobilePushNotification] WHERE [Partner User Id]=@p0", user.Id);
                conn.Execute("DELETE FROM [Device] WHERE [Assigned Partner User Id]=@p0", user.Id);
            }
            else
            {
                conn.Execute("UPDATE [Device] SET [Assigned Partner User Id]=NULL WHERE [Assigned Partner User Id]=@p0", user.Id);
            }

            // its sessions, group memberships and the user
            conn.Execute("DELETE FROM [PartnerUserSSOActivation] WHERE [Partner User Id]=@p0", user.Id);
            conn.Execute("DELETE FROM [PartnerGroupsUser] WHERE [Partner User Id]=@p0", user.Id);
            conn.Execute("DELETE FROM [PartnerUser] WHERE [Id]=@p0", user.Id);
            return Audit(conn, AuditAction.DeleteUser, true, partner, user, "User deleted " + user.LoginName);
        }

        /// <summary>Stores a new password as the tenant's key provider writes it; it expires after the tenant's days (never without them).</summary>
        protected void SetPassword(Connection conn, TablePartner partner, TablePartnerUser user, string password)
        {
            // the stored form of the password
            string stored = new InterfacePartnerSettings().GetKeyProviderInfo(conn, partner.Id).Protect(password);

            // its expiry
            short? days = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id)?.PasswordExpirationDays;
            DateTime? expiration = null;
            if (days.HasValue)
            {
                expiration = DateTime.Now.AddDays(days.Value);
            }

            // a pending recovery is over
            conn.Execute("UPDATE [PartnerUser] SET [Login Password]=@p0, [Password Expiration Date]=@p1, [Password Recovery Token]=NULL, [Password Recovery Token Expiration Date]=NULL WHERE [Id]=@p2",
                stored, expiration, user.Id);
        }

        /// <summary>Sets a user's password (directory Local/Unspecified only) and mails the user unless told not to.</summary>
        public bool ChangeUserPassword(Connection conn, TablePartner partner, string userLogin, string fromEmail, string fromName, string subject, string body,
            string password, bool html, AuthenticationDirectoryEnum directory, bool skipNotification = false)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.ChangeUserPassword, false, partner, null, "Change password");
            }

            if (directory == AuthenticationDirectoryEnum.Remote || directory == AuthenticationDirectoryEnum.ReadOnly)
            {
                return Audit(conn, AuditAction.ChangeUserPassword, Fail(AuditResultCode.RoleViolation, "The password is kept by the directory and can't be changed here"), partner, user, "Change password");
            }

            if (password.IsNullOrEmpty())
            {
                return Audit(conn, AuditAction.ChangeUserPassword, Fail(AuditResultCode.PartnerUserLoginFailed, "New password missing"), partner, user, "Change password");
            }

            SetPassword(conn, partner, user, password);

            // the user is told (a mail that fails does not undo the change)
            if (!skipNotification && !user.Email.IsNullOrEmpty())
            {
                string mailSubject = subject;
                if (mailSubject.IsNullOrEmpty())
                {
                    mailSubject = GetSystemMessage("ASAPI_PASSWORD_CHANGED_SUBJECT");
                }
                string mailBody = body;
                if (mailBody.IsNullOrEmpty())
                {
                    mailBody = GetSystemMessage("ASAPI_PASSWORD_CHANGED_BODY").Replace("%1", user.LoginName);
                }
                SendEmail(partner, fromEmail ?? partner.EmailFromAddress, fromName, user.Email, mailSubject, mailBody, html);
            }

            ClearError();
            return Audit(conn, AuditAction.ChangeUserPassword, true, partner, user, "Password changed");
        }

        /// <summary>
        /// Mails the user (found by login name or e-mail) a link to url with a recovery token
        /// (rid) and the user's id (mid), valid 24 hours.
        /// </summary>
        public bool SendPasswordRecoveryEmail(Connection conn, TablePartner partner, string userLoginOrEmail, string subject, string body, string url, bool html)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLoginOrEmail);
            if (user == null)
            {
                return Audit(conn, AuditAction.PasswordRecovery, false, partner, null, "Password recovery");
            }

            // the recovery token, valid 24 hours
            string token = NewId();
            conn.Execute("UPDATE [PartnerUser] SET [Password Recovery Token]=@p0, [Password Recovery Token Expiration Date]=@p1 WHERE [Id]=@p2",
                token, DateTime.Now.AddHours(24), user.Id);

            // the link, in the body given (at %1) or the system's
            string separator = url.Contains("?") ? "&" : "?";
            string link = url + separator + "rid=" + token + "&mid=" + user.Id;
            string text;
            if (body.IsNullOrEmpty())
            {
                text = GetSystemMessage("ASAPI_PASSWORD_RECOVERY_BODY").Replace("%1", link);
            }
            else if (body.Contains("%1"))
            {
                text = body.Replace("%1", link);
            }
            else
            {
                text = body + " " + link;
            }

            // mailed from the tenant's forgotten-password sender
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
            string mailSubject = subject;
            if (mailSubject.IsNullOrEmpty())
            {
                mailSubject = GetSystemMessage("ASAPI_PASSWORD_RECOVERY_SUBJECT");
            }
            bool sent = SendEmail(partner, settings?.SendForgotPasswordEmailFromAddress ?? partner.EmailFromAddress, settings?.SendForgotPasswordEmailFromName, user.Email,
                mailSubject, text, html);
            if (!sent)
            {
                ErrorCode = AuditResultCode.PartnerUserSendPasswordEmailFailed;
            }

            return Audit(conn, AuditAction.PasswordRecovery, sent, partner, user, "Password recovery mail sent");
        }

        /// <summary>Sets the new password of the user a recovery link names (rid token, mid user id) while the token is valid.</summary>
        public bool PasswordRecoveryChangePassword(Connection conn, TablePartner partner, string fromEmail, string fromName, string subject, string body,
            string recoveryId, string userId, string password, bool html)
        {
            ClearError();
            // the user the link names, with the token it was sent
            int id;
            int.TryParse(userId, out id);
            TablePartnerUser user = new InterfacePartnerUser().GetPartnerUser(conn, id);
            if (user == null || user.PartnerId != partner.Id || user.PasswordRecoveryToken.IsNullOrEmpty() || user.PasswordRecoveryToken != recoveryId)
            {
                return Audit(conn, AuditAction.PasswordRecovery, Fail(AuditResultCode.PartnerUserPasswordRecoveryTokenNotFound, "Invalid recovery link"), partner, user, "Password recovery");
            }

            if (user.PasswordRecoveryTokenExpirationDate.HasValue && user.PasswordRecoveryTokenExpirationDate.Value < DateTime.Now)
            {
                return Audit(conn, AuditAction.PasswordRecovery, Fail(AuditResultCode.PartnerUserPasswordRecoveryExpiredToken, "The recovery link has expired"), partner, user, "Password recovery");
            }

            // the new password
            return ChangeUserPassword(conn, partner, user.LoginName, fromEmail, fromName, subject, body, password, html, AuthenticationDirectoryEnum.Local);
        }

        /// <summary>The ways the user can prove identity: "otp" (enabled OTP token), "sms", "email", "push", "u2f".</summary>
        public bool GetVerifiedMethods(Connection conn, string loginName, string password, TablePartner partner, string userLogin, string referenceId, out string[] methods)
        {
            methods = null;
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.GetVerifiedMethods, false, partner, null, "Verified methods");
            }

            // the user's enabled tokens (the one named) give codes of their own, by SMS and by e-mail
            List<string> list = new List<string>();
            TableDevice[] devices = UserDevices(conn, user).Where(device => device.Status.GetValueOrDefault() == 0
                && (referenceId.IsNullOrEmpty() || device.PrintedSerialNumber == referenceId)).ToArray();
            if (devices.Any(device => !device.SecretKey.IsNullOrEmpty()))
            {
                list.Add("otp");
            }

            if (devices.Length > 0 && !user.CellPhone.IsNullOrEmpty())
            {
                list.Add("sms");
            }

            if (devices.Length > 0 && !user.Email.IsNullOrEmpty())
            {
                list.Add("email");
            }

            // a phone registered for push, a registered security key
            if (Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [MobilePushNotification] WHERE [Partner User Id]=@p0", user.Id)) > 0)
            {
                list.Add("push");
            }

            if (Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [DeviceFIDOApp] WHERE [Partner User Id]=@p0 AND [State]=-1", user.Id)) > 0)
            {
                list.Add("u2f");
            }

            methods = list.ToArray();
            return Audit(conn, AuditAction.GetVerifiedMethods, true, partner, user, "Verified methods: " + string.Join(",", methods));
        }

        /// <summary>
        /// Enrols a user and/or a token (option 0: user only, 1: token for an existing user, 2:
        /// both). The token is the stock token with printed serial number partnerDeviceId (or the
        /// serial number / unique id deviceId names), or else a new one of deviceType/otpType with
        /// the key given (hex) or generated. deviceId returns the token's [Unique Identifier].
        /// </summary>
        public bool EnrollUser(Connection conn, TablePartner partner, string firstName, string lastName, string loginName, string loginPassword, string email,
            string cellPhone, string deviceType, string otpType, string otpLength, string otpWindow, string otpPin, string secretKeyHex,
            string unused1, string unused2, string unused3, DeviceEnabledStatusEnum deviceStatus, UserStatusEnum userStatus, string groupName, string unused4,
            string partnerData, string partnerDeviceId, ref string deviceId, int option, MobileUsage mobileUsage, string clientDeviceId, string clientDeviceOs,
            bool singleUse, ref string singleUseStatus, NotificationTransportEnum notification)
        {
            ClearError();
            if (loginName.IsNullOrEmpty())
            {
                return Audit(conn, AuditAction.EnrollUser, Fail(AuditResultCode.InvalidPartnerUserLogin, "Login name missing"), partner, null, "Enrol");
            }

            // the user: added for options 0 and 2 (option 0 only when new)
            TablePartnerUser user = LoadUser(conn, partner, loginName);
            if (option == 0 || option == 2)
            {
                if (user != null && option == 0)
                {
                    return Audit(conn, AuditAction.EnrollUser, Fail(AuditResultCode.InvalidPartnerUserLogin, "User already exists: " + loginName), partner, user, "Enrol");
                }

                if (user == null)
                {
                    // the password as the tenant's key provider stores it
                    string stored = null;
                    if (!loginPassword.IsNullOrEmpty())
                    {
                        stored = new InterfacePartnerSettings().GetKeyProviderInfo(conn, partner.Id).Protect(loginPassword);
                    }

                    // the group named, when the tenant has it
                    int? groupId = null;
                    if (!groupName.IsNullOrEmpty())
                    {
                        object group = conn.Scalar("SELECT [Id] FROM [PartnerGroups] WHERE [Partner Id]=@p0 AND [Group Name]=@p1", partner.Id, groupName);
                        if (group != null)
                        {
                            groupId = Convert.ToInt32(group);
                        }
                    }

                    // the user's row, and its group membership
                    DateTime? disabledDate = null;
                    if (userStatus == UserStatusEnum.Disabled)
                    {
                        disabledDate = DateTime.Now;
                    }
                    int id = conn.Insert("INSERT INTO [PartnerUser] ([Partner Id],[Login Name],[Login Password],[First Name],[Last Name],[Email],[Cell Phone],[Created Date],[Disabled Date],[Group Id],[Bypass MFA],[VIP]) " +
                                         "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,NOW(),@p7,@p8,0,0)",
                        partner.Id, loginName, stored, firstName, lastName, email, cellPhone, disabledDate, groupId);
                    if (groupId.HasValue)
                    {
                        conn.Execute("INSERT INTO [PartnerGroupsUser] ([Partner Id],[Group Id],[Partner User Id]) VALUES (@p0,@p1,@p2)", partner.Id, groupId.Value, id);
                    }

                    user = new InterfacePartnerUser().GetPartnerUser(conn, id);
                }
            }
            if (user == null)
            {
                return Audit(conn, AuditAction.EnrollUser, Fail(AuditResultCode.PartnerUserNotFound, "User not found: " + loginName), partner, null, "Enrol");
            }

            if (option == 0)
            {
                return Audit(conn, AuditAction.EnrollUser, true, partner, user, "User enrolled " + loginName);
            }

            // a stock token named by serial number or unique id is given to the user
            TableDevice device = null;
            if (!partnerDeviceId.IsNullOrEmpty())
            {
                device = FindDevice(conn, partner.Id, partnerDeviceId);
            }
            if (device == null && !deviceId.IsNullOrEmpty())
            {
                device = FindDevice(conn, partner.Id, deviceId);
            }

            if (device != null)
            {
                if (device.AssignedPartnerUserId.HasValue && device.AssignedPartnerUserId != user.Id)
                {
                    return Audit(conn, AuditAction.EnrollUser, Fail(AuditResultCode.DeviceInvalid, "The token is assigned to another user"), partner, user, "Enrol");
                }

                conn.Execute("UPDATE [Device] SET [Assigned Partner User Id]=@p0, [Status]=@p1 WHERE [Id]=@p2", user.Id, (short)deviceStatus, device.Id);
                deviceId = device.UniqueIdentifier;
                return Audit(conn, AuditAction.EnrollUser, true, partner, user, "Token assigned " + device.PrintedSerialNumber);
            }
            // else a new token: the app token with a TOTP of 6 digits unless told otherwise
            short newDeviceType = DeviceType.Mobile;
            if (!deviceType.IsNullOrEmpty())
            {
                newDeviceType = short.Parse(deviceType);
            }
            int newOtpType = OTPType.TOTP;
            if (!otpType.IsNullOrEmpty())
            {
                newOtpType = int.Parse(otpType);
            }
            int newOtpLength = 6;
            if (!otpLength.IsNullOrEmpty())
            {
                newOtpLength = int.Parse(otpLength);
            }
            short? newOtpWindow = null;
            if (!otpWindow.IsNullOrEmpty())
            {
                newOtpWindow = short.Parse(otpWindow);
            }
            device = CreateToken(conn, partner, user, newDeviceType, newOtpType, newOtpLength, newOtpWindow, secretKeyHex, otpPin, partnerDeviceId, deviceStatus, mobileUsage);
            deviceId = device.UniqueIdentifier;
            return Audit(conn, AuditAction.EnrollUser, true, partner, user, "Token enrolled " + device.PrintedSerialNumber);
        }

        /// <summary>Creates a token for the user with the key given (hex) or a new random 20-byte key.</summary>
        protected internal TableDevice CreateToken(Connection conn, TablePartner partner, TablePartnerUser user, short deviceType, int otpType, int otpLength, short? window,
            string secretKeyHex, string pin, string printedSerialNumber, DeviceEnabledStatusEnum status, MobileUsage usage)
        {
            // the key, stored as the tenant's key provider writes it
            string keyHex = secretKeyHex;
            if (keyHex.IsNullOrEmpty())
            {
                keyHex = NewId(20);
            }
            keyHex = keyHex.ToUpperInvariant();
            KeyProviderInfo keys = new InterfacePartnerSettings().GetKeyProviderInfo(conn, partner.Id);
            string stored = keys.ProtectKeyHex(keyHex);
            bool ocra = otpType == (int)OTPType.OCRA || otpType == (int)OTPType.OCRAPin;

            // the next serial number; the printed one is the tenant's prefix with it unless given
            string uniqueId = NewId();
            int serial = Convert.ToInt32(conn.Scalar("SELECT COALESCE(MAX([Serial Number]),0)+1 FROM [Device]"));
            string printedSerial = printedSerialNumber;
            if (printedSerial.IsNullOrEmpty())
            {
                printedSerial = (partner.PrintedSerialNumberPrefix ?? "SL") + serial.ToString("D8");
            }

            // the window: 10 codes ahead for HOTP, 30-second steps otherwise
            short windowSize;
            if (window.HasValue)
            {
                windowSize = window.Value;
            }
            else if (otpType == (int)OTPType.HOTP)
            {
                windowSize = 10;
            }
            else
            {
                windowSize = 30;
            }
            int id = conn.Insert("INSERT INTO [Device] ([Partner Id],[Serial Number],[OTP Length],[Serial Number Derivation Method],[Secret Key],[Starting Counter],[Secret Key Derivation Method],[OTP Type],[Printed Serial Number],[Assigned Partner User Id],[Next Counter],[OTP Window Size],[PIN],[Unique Identifier],[Device Type],[Status],[Usage],[MobileUsageFlags],[Failed OTP Requests],[Max Uses]) " +
                                 "VALUES (@p0,@p1,@p2,0,@p3,'0',0,@p4,@p5,@p6,'0',@p7,@p8,@p9,@p10,@p11,@p12,@p13,0,'9999999999')",
                partner.Id, serial, otpLength, stored, otpType, printedSerial, user.Id, windowSize, pin, uniqueId, deviceType, (short)status,
                usage?.ToString(), (int)(usage?.Flags ?? MobileUsage.FlagsEnum.OfflineAllowed));
            // an OCRA token gets its two challenge keys
            if (ocra)
            {
                conn.Execute("UPDATE [Device] SET [Secret Key Challenge Server]=@p0, [Secret Key Challenge Client]=@p1 WHERE [Id]=@p2",
                    keys.ProtectKeyHex(NewId(20)), keys.ProtectKeyHex(NewId(20)), id);
            }

            return new InterfaceDevice().GetDevice(conn, id);
        }
    }
}
