using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Services.Audit;
using SyleLioClassLib.Utility;

namespace SyleLioClassLib
{
    /// <summary>
    /// The AuthServer API's business logic, shared by its HTML, JSON and SOAP doors. Every call
    /// first authorises the partner system (IsApiRequestAuthorized); a failed call returns
    /// false/null and leaves the reason in ErrorCode (an AuditResultCode) and ErrorMsg.
    /// </summary>
    public partial class AuthServerApi
    {
        public AuditResultCode ErrorCode { get; set; } = AuditResultCode.Success;
        public string ErrorMsg { get; set; } = string.Empty;
        /// <summary>The request as received (secrets masked), written into the audit row of the call.</summary>
        public string ApiRequestData { get; set; }
        public IpAddressData IpAddressData { get; set; } = new IpAddressData();
        /// <summary>The server's answer to an OCRA mutual challenge, after CreateServerChallenge/ValidateOtp.</summary>
        public string OcraServerCode { get; private set; } = string.Empty;
        /// <summary>The offline codes ValidateOtpOfflineCodes handed out ("code,code,...").</summary>
        public string OfflineCodes { get; private set; } = string.Empty;
        /// <summary>The activation link SendDeviceActivation/ProvisionGoogleDeviceQR made.</summary>
        public string SpMobileRemoteInstantActivationLink { get; private set; } = string.Empty;

        /// <summary>Name of the API key that authorised the last call (the tenant login when it was the tenant's own).</summary>
        private string _apiKeyName;

        /// <summary>The text of a message key (011's SystemMessages).</summary>
        public string GetSystemMessage(string key)
        {
            return SyleLioMessageUtility.GetSystemMessage(key);
        }

        /// <summary>Records why the call failed; false.</summary>
        protected bool Fail(AuditResultCode code, string message)
        {
            ErrorCode = code;
            ErrorMsg = message ?? string.Empty;
            return false;
        }

        /// <summary>Records why the call failed; null.</summary>
        protected T Fail<T>(AuditResultCode code, string message) where T : class
        {
            Fail(code, message);
            return null;
        }

        /// <summary>A call starts without error.</summary>
        protected void ClearError()
        {
            ErrorCode = AuditResultCode.Success;
            ErrorMsg = string.Empty;
        }

        /// <summary>An audit row of this call, on a connection of its own.</summary>
        public void WriteAuditRecord(AuditAction action, AuditResultCode code, AuditSeverity severity, AuditType type, string message, int partnerId, int partnerUserId)
        {
            WriteAuditRecord(null, action, code, severity, type, message, partnerId, partnerUserId);
        }

        /// <summary>An audit row of this call (its API key name and request data), on conn or else a connection of its own.</summary>
        protected void WriteAuditRecord(Connection conn, AuditAction action, AuditResultCode code, AuditSeverity severity, AuditType type, string message, int partnerId, int partnerUserId)
        {
            TablePartnerUserAudit row = new TablePartnerUserAudit
            {
                Action = action?.Id ?? 0,
                ResultCode = code?.Code ?? 0,
                Severity = (short)severity,
                Type = (short)type,
                Result = message,
                PartnerId = partnerId,
                PartnerUserId = partnerUserId,
                IPv4 = IpAddressData?.IPv4,
                IPv6 = IpAddressData?.IPv6,
                ApiKeyName = _apiKeyName,
                RequestData = ApiRequestData
            };

            // on the caller's connection when there is one
            if (conn == null)
            {
                AuditService.WriteAuditRecord(row);
            }
            else
            {
                AuditService.WriteAuditRecord(conn, row);
            }
        }

        /// <summary>Audits the outcome of a business call: success when ErrorCode is Success.</summary>
        protected bool Audit(Connection conn, AuditAction action, bool ok, TablePartner partner, TablePartnerUser user, string message)
        {
            // a failure records its code and reason
            int resultCode = 0;
            AuditSeverity severity = AuditSeverity.Success;
            string result = message;
            if (!ok)
            {
                resultCode = ErrorCode.Code;
                severity = AuditSeverity.Warning;
                result = (message + " " + ErrorMsg).Trim();
            }

            // the row, of the user's tenant when no tenant is given
            AuditService.WriteAuditRecord(conn, new TablePartnerUserAudit
            {
                Action = action.Id,
                ResultCode = resultCode,
                Severity = (short)severity,
                Type = (short)AuditType.PartnerUser,
                Result = result,
                PartnerId = partner?.Id ?? user?.PartnerId ?? -1,
                PartnerUserId = user?.Id ?? -1,
                IPv4 = IpAddressData?.IPv4,
                IPv6 = IpAddressData?.IPv6,
                ApiKeyName = _apiKeyName,
                RequestData = ApiRequestData
            });
            return ok;
        }

        // ---- partner authorisation -------------------------------------------------------

        /// <summary>
        /// Checks a partner system's credentials: the tenant's own AuthServer login
        /// ([Partner].[Auth Server Login Name]/[Password]) may call everything, an API key of
        /// [PartnerApi] ([Access Login]/[Access Key]) what its [Access Rights] grant: any one of
        /// the required flags (all of them for Everything). Each call writes an audit row (the
        /// action given, success or the refusal). Returns the tenant, or null (ErrorCode
        /// PartnerLoginFailed / ApiAccessViolation).
        /// </summary>
        public TablePartner IsApiRequestAuthorized(Connection conn, string loginName, string password, ApiPermissionsEnum permissions, AuditAction auditAction)
        {
            ClearError();
            _apiKeyName = loginName;
            if (loginName.IsNullOrEmpty() || password.IsNullOrEmpty())
            {
                Fail(AuditResultCode.PartnerLoginFailed, "Partner login name or password missing");
                WriteAuditRecord(conn, auditAction ?? AuditAction.LoginFailed, ErrorCode, AuditSeverity.High, AuditType.System, ErrorMsg, -1, -1);
                return null;
            }

            // the tenant's own login may call everything
            TablePartner partner = RowMapper.First<TablePartner>(conn.Select(
                "SELECT * FROM [Partner] WHERE [Auth Server Login Name]=@p0 AND [Auth Server Login Password]=@p1", loginName, password));
            if (partner != null)
            {
                WriteAuditRecord(conn, auditAction, AuditResultCode.Success, AuditSeverity.Info, AuditType.System, "API request authorized", partner.Id, -1);
                return partner;
            }

            // else an API key of the tenant
            DataTable apiKeys = conn.Select("SELECT [Id],[Partner Id],[Access Rights] FROM [PartnerApi] WHERE [Access Login]=@p0 AND [Access Key]=@p1", loginName, password);
            if (apiKeys.Rows.Count == 0)
            {
                Fail(AuditResultCode.PartnerLoginFailed, "Invalid partner login name or password");
                WriteAuditRecord(conn, auditAction ?? AuditAction.LoginFailed, ErrorCode, AuditSeverity.High, AuditType.System, ErrorMsg, -1, -1);
                return null;
            }

            // the rights it grants ("right;right;..."): one of those asked for, or all for Everything
            DataRow row = apiKeys.Rows[0];
            int partnerId = Convert.ToInt32(row["Partner Id"]);
            ApiPermissionsEnum granted = ApiPermissionsEnum.None;
            foreach (string item in Convert.ToString(row["Access Rights"]).Split(';', ','))
            {
                int right;
                if (int.TryParse(item.Trim(), out right))
                {
                    granted |= (ApiPermissionsEnum)right;
                }
            }
            bool allowed;
            if (permissions == ApiPermissionsEnum.Everything)
            {
                allowed = granted == ApiPermissionsEnum.Everything;
            }
            else
            {
                allowed = granted.HasAny(permissions);
            }
            if (!allowed)
            {
                Fail(AuditResultCode.ApiAccessViolation, "The API key is not permitted to make this request");
                WriteAuditRecord(conn, auditAction ?? AuditAction.LoginFailed, ErrorCode, AuditSeverity.High, AuditType.System, ErrorMsg, partnerId, -1);
                return null;
            }

            // the key's last use, and its tenant
            conn.Execute("UPDATE [PartnerApi] SET [Last Accessed Date]=NOW(), [Last Accessed IP]=@p0 WHERE [Id]=@p1", IpAddressData?.ToString(), row["Id"]);
            partner = new InterfacePartner().GetPartner(conn, partnerId);
            if (partner == null)
            {
                return Fail<TablePartner>(AuditResultCode.PartnerNotFound, "Partner not found");
            }

            WriteAuditRecord(conn, auditAction, AuditResultCode.Success, AuditSeverity.Info, AuditType.System, "API request authorized", partner.Id, -1);
            return partner;
        }

        /// <summary>
        /// Authorisation of a call the mobile app makes for a tenant (no partner credentials): the
        /// tenant must exist; with login/password given they are checked as above (and, when
        /// partnerId is given (&gt; 0), must be that tenant's).
        /// </summary>
        public TablePartner IsApiRequestAuthorizedForMobile(Connection conn, int partnerId, ApiPermissionsEnum permissions, AuditAction auditAction,
            string loginName = null, string password = null)
        {
            // credentials given are checked, and must be the tenant's
            if (!loginName.IsNullOrEmpty())
            {
                TablePartner byLogin = IsApiRequestAuthorized(conn, loginName, password, permissions, auditAction);
                if (byLogin != null && partnerId > 0 && byLogin.Id != partnerId)
                {
                    Fail(AuditResultCode.ApiAccessViolation, "The credentials belong to another tenant");
                    WriteAuditRecord(conn, auditAction, ErrorCode, AuditSeverity.High, AuditType.System, ErrorMsg, partnerId, -1);
                    return null;
                }
                return byLogin;
            }
            ClearError();
            // else the tenant must exist
            TablePartner partner = new InterfacePartner().GetPartner(conn, partnerId);
            if (partner == null)
            {
                Fail(AuditResultCode.PartnerNotFound, "Partner not found");
                WriteAuditRecord(conn, auditAction, ErrorCode, AuditSeverity.High, AuditType.System, ErrorMsg, partnerId, -1);
                return null;
            }
            WriteAuditRecord(conn, auditAction, AuditResultCode.Success, AuditSeverity.Info, AuditType.System, "Mobile request authorized", partnerId, -1);
            return partner;
        }

        /// <summary>The tenant a mobile token (its [Unique Identifier]) belongs to.</summary>
        public TablePartner GetPartner(Connection conn, string deviceUniqueId)
        {
            TableDevice device = FindDevice(conn, null, deviceUniqueId);
            if (device?.PartnerId == null)
            {
                return Fail<TablePartner>(AuditResultCode.DeviceInvalid, "Unknown device");
            }

            return new InterfacePartner().GetPartner(conn, device.PartnerId.Value);
        }

        // ---- helpers -----------------------------------------------------------------------

        /// <summary>A user of the tenant by login name (also matches the e-mail address).</summary>
        protected TablePartnerUser LoadUser(Connection conn, TablePartner partner, string loginName)
        {
            if (partner == null || loginName.IsNullOrEmpty())
            {
                return null;
            }

            return RowMapper.First<TablePartnerUser>(conn.Select(
                "SELECT * FROM [PartnerUser] WHERE [Partner Id]=@p0 AND ([Login Name]=@p1 OR [Email]=@p1) ORDER BY ([Login Name]=@p1) DESC, [Id]",
                partner.Id, loginName));
        }

        /// <summary>A user of the tenant by login name; ErrorCode PartnerUserNotFound when there is none.</summary>
        protected TablePartnerUser RequireUser(Connection conn, TablePartner partner, string loginName)
        {
            TablePartnerUser user = LoadUser(conn, partner, loginName);
            if (user == null)
            {
                Fail(AuditResultCode.PartnerUserNotFound, "User not found: " + loginName);
            }

            return user;
        }

        /// <summary>A token by unique id or printed serial number (of the tenant, when one is given).</summary>
        protected TableDevice FindDevice(Connection conn, int? partnerId, string uniqueIdOrSerial)
        {
            if (uniqueIdOrSerial.IsNullOrEmpty())
            {
                return null;
            }

            return RowMapper.First<TableDevice>(conn.Select(
                "SELECT * FROM [Device] WHERE ([Unique Identifier]=@p0 OR [Printed Serial Number]=@p0) AND (@p1 IS NULL OR [Partner Id]=@p1) ORDER BY [Id]",
                uniqueIdOrSerial, partnerId));
        }

        /// <summary>The tokens given to the user.</summary>
        protected TableDevice[] UserDevices(Connection conn, TablePartnerUser user)
        {
            return new InterfaceDevice().FindDeviceByPrintedSerialNumber(conn, user.Id, null) ?? new TableDevice[0];
        }

        /// <summary>A new random id: hex of that many random bytes.</summary>
        protected static string NewId(int bytes = 16)
        {
            byte[] data = new byte[bytes];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(data);
            }

            return data.ToHex().ToLowerInvariant();
        }

        /// <summary>Random letters and digits, without those easily mistaken (I, O, 0, 1).</summary>
        protected static string RandomAlphaNumeric(int count)
        {
            const string characters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] data = new byte[count];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(data);
            }

            return new string(data.Select(value => characters[value % characters.Length]).ToArray());
        }

        /// <summary>Random digits.</summary>
        protected static string RandomDigits(int count)
        {
            byte[] data = new byte[count];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(data);
            }

            char[] digits = new char[count];
            for (int index = 0; index < count; index++)
            {
                digits[index] = (char)('0' + data[index] % 10);
            }

            return new string(digits);
        }
    }
}
