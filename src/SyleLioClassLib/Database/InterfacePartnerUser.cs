using System;
using System.Data;
using System.Linq;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;
using SyleLioClassLib.Services.Audit;

namespace SyleLioClassLib.Database
{
    public partial class InterfacePartnerUser : InterfaceBase
    {
        /// <summary>The first user the condition selects (parameters @p0, @p1 ...).</summary>
        private TablePartnerUser SelectPartnerUser(Connection conn, string where, params object[] args)
        {
            return Try(() => RowMapper.First<TablePartnerUser>(conn.Select("SELECT * FROM [PartnerUser] WHERE " + where, args)));
        }

        /// <summary>The user of this id.</summary>
        public TablePartnerUser GetPartnerUser(Connection conn, int partnerUserId)
        {
            return SelectPartnerUser(conn, "[Id]=@p0", partnerUserId);
        }

        /// <summary>The user of this id, read on a connection of its own (null when not found or the database fails).</summary>
        public TablePartnerUser Get(int partnerUserId)
        {
            Connection conn = new Connection();
            try
            {
                // connect, then read the row
                if (!conn.Connect(false))
                {
                    LastError = conn.GetLastError();
                    return null;
                }
                return GetPartnerUser(conn, partnerUserId);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>The tenant's user by login name or, when alsoByEmail, by login name or e-mail address.</summary>
        public TablePartnerUser FindPartnerUser(Connection conn, int partnerId, string loginName, bool alsoByEmail)
        {
            // by e-mail too when asked
            if (alsoByEmail)
            {
                return FindPartnerUserByEmailOrLoginName(conn, partnerId, loginName);
            }
            return FindPartnerUser(conn, partnerId, loginName);
        }

        /// <summary>The tenant's user with this e-mail address (the first one, when several share it).</summary>
        public TablePartnerUser FindPartnerUserByEmail(Connection conn, int partnerId, string email)
        {
            return SelectPartnerUser(conn, "[Partner Id]=@p0 AND [Email]=@p1 ORDER BY [Id]", partnerId, email);
        }

        /// <summary>The tenant's user whose login name, or else e-mail address, is this identifier.</summary>
        public TablePartnerUser FindPartnerUserByEmailOrLoginName(Connection conn, int partnerId, string identifier)
        {
            // the login name first, then the e-mail address
            TablePartnerUser user = FindPartnerUserByLoginName(conn, partnerId, identifier);
            if (user == null)
            {
                user = FindPartnerUserByEmail(conn, partnerId, identifier);
            }
            return user;
        }

        /// <summary>
        /// Signs a user of the tenant on with login name and password: null (and GetLastError) when
        /// the user is unknown, disabled, the password is wrong (checkPassword) or an AdminPortalUser
        /// holds no administrator role. Failed passwords are counted on the user
        /// ([FailedUsernamePasswordLoginAttempts]); with audit each outcome is written to the audit trail.
        /// </summary>
        public TablePartnerUser LogonPartnerUser(Connection conn, int partnerId, string loginName, string password, bool checkPassword,
            LoginUserTypeEnum loginType, bool audit, IpAddressData ipAddressData)
        {
            // the user, by login name
            TablePartnerUser user = FindPartnerUserByLoginName(conn, partnerId, loginName);
            string failure = null;
            AuditResultCode code = AuditResultCode.PartnerUserLoginFailed;
            if (user == null)
            {
                failure = "User not found: " + loginName;
                code = AuditResultCode.PartnerUserNotFound;
            }
            else if (user.DisabledDate.HasValue)
            {
                failure = "User is disabled";
                code = AuditResultCode.InvalidPartnerUserLogin;
            }
            else if (checkPassword)
            {
                // the stored password as the tenant's key provider keeps it
                string stored = new InterfacePartnerSettings().GetKeyProviderInfo(conn, partnerId).Reveal(user.LoginPassword);
                if (string.IsNullOrEmpty(stored) || password == null || !string.Equals(stored, password, StringComparison.Ordinal))
                {
                    failure = "Invalid user name or password";
                    conn.Execute("UPDATE [PartnerUser] SET [FailedUsernamePasswordLoginAttempts]=COALESCE([FailedUsernamePasswordLoginAttempts],0)+1 WHERE [Id]=@p0", user.Id);
                }
            }

            // a portal administrator's sign-on needs an administrator role
            if (failure == null && loginType == LoginUserTypeEnum.AdminPortalUser && SyleLioUserRoleUtility.GetAdminRole(user) == AdminRoleEnum.None)
            {
                failure = "The user is not an administrator";
                code = AuditResultCode.RoleViolation;
            }

            // a good sign-on clears the failed count
            if (failure == null)
            {
                conn.Execute("UPDATE [PartnerUser] SET [FailedUsernamePasswordLoginAttempts]=0 WHERE [Id]=@p0", user.Id);
                code = AuditResultCode.Success;
            }
            LastError = failure ?? string.Empty;

            // the outcome in the audit trail
            if (audit)
            {
                AuditAction action = AuditAction.LoginFailed;
                AuditSeverity severity = AuditSeverity.Warning;
                if (failure == null)
                {
                    action = AuditAction.AdminLogin;
                    severity = AuditSeverity.Info;
                }
                AuditService.WriteAuditRecord(action, code, severity, AuditType.PartnerUser,
                    failure ?? "User name and password validated", partnerId, user?.Id ?? -1, ipAddressData);
            }
            if (failure != null)
            {
                return null;
            }
            return user;
        }

        /// <summary>
        /// Checks the user's second factor: with push, otp is the id of the user's push request, and
        /// it passes once the phone has approved it (resultCode PushBadTooEarly while it is not
        /// answered yet, PushExpiredFailure or PushDeclined when it never will be); otherwise otp is a
        /// one-time code of the user's token (smsPushQuestionInProgress: the code answers an SMS
        /// question). state is 1 when it passed, else 0.
        /// </summary>
        public bool ValidatePartnerUserOtp(Connection conn, TablePartnerUser user, string otp, bool smsPushQuestionInProgress, bool push,
            IpAddressData ipAddressData, ref AuditResultCode resultCode, ref int state)
        {
            state = 0;
            TablePartner partner = new InterfacePartner().GetPartner(conn, user.PartnerId);
            if (partner == null)
            {
                resultCode = AuditResultCode.PartnerNotFound;
                LastError = "Partner not found";
                return false;
            }

            // the AuthServer API checks the request or the code
            AuthServerApi api = new AuthServerApi();
            api.IpAddressData = ipAddressData ?? new IpAddressData();
            bool passed;
            if (push)
            {
                passed = api.IsUserPushAuthenticated(conn, partner, user.LoginName, otp);
            }
            else
            {
                passed = api.ValidateOtp(conn, partner, user.LoginName, otp, null);
            }
            if (passed)
            {
                resultCode = AuditResultCode.Success;
                state = 1;
                return true;
            }

            // a push request not answered yet
            resultCode = api.ErrorCode;
            if (api.ErrorCode == AuditResultCode.PushFailure)
            {
                resultCode = AuditResultCode.PushBadTooEarly;
            }
            LastError = api.ErrorMsg;
            return false;
        }

        /// <summary>The number of users that are not disabled, of every tenant (what a licence counts).</summary>
        public int CountPartnerUsersEnabled(Connection conn)
        {
            return Try(() =>
            {
                return Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [PartnerUser] WHERE [Disabled Date] IS NULL"));
            });
        }

        /// <summary>The user of the tenant (partnerId -1: any tenant) whose password recovery token is this (null when none matches).</summary>
        public TablePartnerUser FindPartnerUserByRecoveryPassword(Connection conn, int partnerId, string recoveryToken)
        {
            return SelectPartnerUser(conn, "(@p0=-1 OR [Partner Id]=@p0) AND [Password Recovery Token]=@p1", partnerId, recoveryToken);
        }

        /// <summary>The rows a statement on the users selects, as a data set of one table.</summary>
        public DataSet GetPartnerUserList(Connection conn, string sql)
        {
            return Try(() =>
            {
                // run the query into a data set of one table
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(conn.Select(sql));
                return dataSet;
            });
        }

        /// <summary>The tenant's user of this login name.</summary>
        public TablePartnerUser FindPartnerUserByLoginName(Connection conn, int partnerId, string loginName)
        {
            return SelectPartnerUser(conn, "[Partner Id]=@p0 AND [Login Name]=@p1", partnerId, loginName);
        }

        /// <summary>The user a voice/SMS link names by its [IV] value.</summary>
        public TablePartnerUser FindPartnerUserByIv(Connection conn, string iv)
        {
            return SelectPartnerUser(conn, "[IV]=@p0", iv);
        }

        /// <summary>The user with an internal id ([SMSEmail], set while a push/SMS request is open) whose phone number is number (partnerId -1: any tenant).</summary>
        public TablePartnerUser FindPartnerUserByMobileNumberInternalIdNotNull(Connection conn, int partnerId, string number)
        {
            // the number's last ten digits (all of a shorter one) are compared
            string digits = new string((number ?? string.Empty).Where(char.IsDigit).ToArray());
            string lastDigits = digits;
            if (digits.Length > 10)
            {
                lastDigits = digits.Substring(digits.Length - 10);
            }

            // the first user with an open request whose phone ends with them
            return Try(() => RowMapper.All<TablePartnerUser>(conn.Select(
                    "SELECT * FROM [PartnerUser] WHERE [SMSEmail] IS NOT NULL AND (@p0 = -1 OR [Partner Id]=@p0) ORDER BY [Id]", partnerId))
                .FirstOrDefault(candidate => !string.IsNullOrEmpty(candidate.CellPhone) && digits.Length > 0
                    && new string(candidate.CellPhone.Where(char.IsDigit).ToArray()).EndsWith(lastDigits)));
        }

        /// <summary>The user whose open push request has this id (of the tenant; any tenant for -1).</summary>
        public TablePartnerUser FindPartnerUserByPushToken(Connection conn, int partnerId, string pushToken)
        {
            if (partnerId == -1)
            {
                return SelectPartnerUser(conn, "[Push Token]=@p0", pushToken);
            }
            return SelectPartnerUser(conn, "[Partner Id]=@p0 AND [Push Token]=@p1", partnerId, pushToken);
        }

        /// <summary>How a password is stored: BCRYPT for a $2a$/$2b$/$2y$ hash, else PLAIN.</summary>
        public PasswordType GetPasswordType(string storedPassword)
        {
            PasswordType type = new PasswordType();
            type.PasswordFormat = PartnerUserPasswordFormatEnum.PLAIN;
            if (storedPassword != null && (storedPassword.StartsWith("$2a$") || storedPassword.StartsWith("$2b$") || storedPassword.StartsWith("$2y$")))
            {
                type.PasswordFormat = PartnerUserPasswordFormatEnum.BCRYPT;
            }
            return type;
        }
    }
}
